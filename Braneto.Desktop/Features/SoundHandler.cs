using Braneto.Desktop.Messaging;
using static Braneto.Desktop.Messaging.FromPage;
using static Braneto.Desktop.Messaging.ToPage;
using Braneto.Desktop.Platform;
using Braneto.Desktop.Services;
using Braneto.Shared;

namespace Braneto.Desktop.Features;

/// <summary>
/// Playback of the chimes bundled with the app, and the devices the chooser offers. The page never names a file or path — only
/// a name from <see cref="SettingValues.Sound"/> reaches the engine, and it resolves under the web root.
/// </summary>
internal sealed class SoundHandler(PageChannel page, IAudioOutputs outputs) : IMessageHandler
{
    private readonly PageChannel _page = page;
    private readonly IAudioOutputs _outputs = outputs;
    private const string Folder = "sounds";
    private const string Extension = ".mp3";

    // The engine's scale: a 0-100 setting becomes 0.0-1.0, by a division rather than one constant per value to keep in step.
    private const double Percent = 100;

    public void Register(MessageRouter router)
    {
        router.On<Messaging.FromPage.SoundOutputs>(async _ =>
        {
            IReadOnlyList<AudioOutput> outputs = await _outputs.ListAsync().ConfigureAwait(false);
            _page.Post(new Messaging.ToPage.SoundOutputs(outputs));
        });
        router.On<SoundPlay>(Play);
    }

    // A sound that cannot play is not worth a log line — the chimes are a convenience, never load-bearing. Anything that is not a
    // known name, is `none`, or has no device id is dropped; `device` is passed through.
    private void Play(SoundPlay message)
    {
        if (message.Name == "none" || !SettingValues.Sound.All.Contains(message.Name) || message.Device.Length == 0)
        {
            return;
        }

        double volume = Math.Clamp(message.Volume, 0, 100) / Percent;
        _outputs.Play(Path.Combine(AppPaths.WebRoot, Folder, message.Name + Extension), volume, message.Device);
    }
}
