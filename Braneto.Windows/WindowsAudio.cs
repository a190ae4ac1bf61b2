using System.Runtime.InteropServices;
using Windows.Devices.Enumeration;
using Windows.Media.Core;
using Windows.Media.Devices;
using Windows.Media.Playback;
using Braneto.Desktop.Platform;
using static Braneto.Desktop.Messaging.ToPage;

namespace Braneto.Desktop;

/// <summary>
/// The sound outputs Windows lists, and a chime played out through the one chosen, by the Windows media player.
/// </summary>
internal sealed class WindowsAudio : IAudioOutputs
{
    /// <summary>The players still sounding: one nothing holds could be collected mid-chime.</summary>
    private readonly HashSet<MediaPlayer> _playing = [];
    private readonly Lock _gate = new();

    public async Task<IReadOnlyList<AudioOutput>> ListAsync()
    {
        var devices = await DeviceInformation.FindAllAsync(MediaDevice.GetAudioRenderSelector());
        return [.. devices.Where(d => d.IsEnabled).Select(d => new AudioOutput(d.Id, d.Name))];
    }

    /// <summary>Starts the chime and returns; one that can't play (a device since unplugged, a file that
    /// won't decode) plays nothing.</summary>
    public void Play(string file, double volume, string device) => _ = PlayAsync(file, volume, device);

    private async Task PlayAsync(string file, double volume, string device)
    {
        DeviceInformation output;
        try
        {
            output = await DeviceInformation.CreateFromIdAsync(device);
        }
        catch (Exception e) when (e is ArgumentException or COMException)
        {
            return;
        }

        var player = new MediaPlayer
        {
            AudioDevice = output,
            Volume = volume,
            Source = MediaSource.CreateFromUri(new Uri(file)),
        };
        using (_gate.EnterScope())
        {
            _playing.Add(player);
        }
        player.MediaEnded += (_, _) => Done(player);
        player.MediaFailed += (_, _) => Done(player);
        player.Play();
    }

    /// <summary>Lets the player go; closing it from inside its own event could wait on itself.</summary>
    private void Done(MediaPlayer player)
    {
        using (_gate.EnterScope())
        {
            _playing.Remove(player);
        }
    }
}
