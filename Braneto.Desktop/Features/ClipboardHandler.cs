using Braneto.Desktop.Messaging;
using Braneto.Desktop.Platform;
using Braneto.Desktop.Services;

namespace Braneto.Desktop.Features;

/// <summary>
/// The clipboard history's page: what the terminal copies (<c>clip:copied</c>) and, where the platform watches the
/// clipboard and the settings allow it, what other applications copy, go into <see cref="ClipStore"/>; the page lists,
/// pins, forgets, clears, opens and takes clips back. Every change sends the list again.
/// </summary>
internal sealed class ClipboardHandler(PageChannel page, ISettingsStore settings, ClipStore clips, IDesktopShell shell,
    IClipboardWatch? watch = null) : IMessageHandler, IStartable, IDisposable
{
    /// <summary>The source of a copy the platform saw on the clipboard, made in another application.</summary>
    private const string OtherApp = "clipboard";

    public void Register(MessageRouter router)
    {
        router.On<FromPage.ClipCopied>(m => Changed(clips.Add(m.Text, m.Source, m.Kind)));
        router.On<FromPage.ClipList>(_ => Send());
        router.On<FromPage.ClipPin>(m => Changed(clips.Pin(m.Id, m.Pinned)));
        router.On<FromPage.ClipForget>(m => Changed(clips.Forget(m.Id)));
        router.On<FromPage.ClipClear>(_ =>
        {
            clips.Clear();
            Send();
        });
        router.On<FromPage.ClipOpen>(m => Open(m.Id));
        router.On<FromPage.ClipTake>(Take);
    }

    public void Start()
    {
        if (watch is null)
        {
            return;
        }

        watch.Changed += Copied;
        watch.Start();
    }

    public void Dispose()
    {
        if (watch is not null)
        {
            watch.Changed -= Copied;
        }
    }

    private void Copied(ClipboardContent content)
    {
        if (settings.Current.Clips.OtherApps)
        {
            Changed(clips.Add(content.Text, OtherApp, content.Kind));
        }
    }

    private void Changed(bool changed)
    {
        if (changed)
        {
            Send();
        }
    }

    private void Send() => page.Post(new ToPage.Clips(clips.Views(), settings.Current.Clips.Keep));

    /// <summary>A file or folder clip, opened with what the desktop opens it with.</summary>
    private void Open(string id)
    {
        if (clips.Get(id) is not { Kind: ClipKinds.Path or ClipKinds.Image } clip)
        {
            return;
        }

        var path = clip.Text.Trim();

        if (Directory.Exists(path))
        {
            shell.OpenFolder(path);
        }
        else if (File.Exists(path))
        {
            shell.OpenFile(path);
        }
    }

    /// <summary>A clip's whole text for the terminal, or as a path — which only a file's clip has.</summary>
    private void Take(FromPage.ClipTake m)
    {
        var requestId = m.RequestId ?? "";

        if (clips.Get(m.Id) is not { } clip)
        {
            page.Post(new ToPage.ClipTaken(requestId, "", "That clip is gone."));
            return;
        }

        if (m.As == ClipForms.Path)
        {
            page.Post(clip.Kind is ClipKinds.Path or ClipKinds.Image
                ? new ToPage.ClipTaken(requestId, clip.Text.Trim())
                : new ToPage.ClipTaken(requestId, "", "That clip isn’t a file."));
            return;
        }

        page.Post(new ToPage.ClipTaken(requestId, clip.Text));
    }
}
