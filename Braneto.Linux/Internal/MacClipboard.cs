using System.Runtime.Versioning;
using Braneto.Desktop.Platform;

namespace Braneto.Linux.Internal;

/// <summary>
/// Copies, from the general pasteboard. macOS tells nothing when it changes, so its change count is looked at every
/// little while, and each touch of the pasteboard is made on the window's thread, the only one AppKit allows near it.
/// </summary>
[SupportedOSPlatform("macos")]
internal sealed class MacClipboard(Action<Action> onWindowThread) : IClipboardWatch
{
    /// <summary>How often the pasteboard's change count is looked at.</summary>
    private static readonly TimeSpan Poll = TimeSpan.FromMilliseconds(500);

    /// <summary>NSPasteboardTypeString.</summary>
    private const string TextType = "public.utf8-plain-text";

    private Timer? _timer;
    private nint _seen = -1;

    public event Action<ClipboardContent>? Changed;

    /// <summary>Begins looking; what is on the pasteboard already is no new copy.</summary>
    public void Start()
    {
        onWindowThread(() => _seen = MacObjC.Send(Pasteboard(), "changeCount"));
        _timer = new Timer(_ => onWindowThread(Look), null, Poll, Poll);
    }

    private void Look()
    {
        var pasteboard = Pasteboard();
        var count = MacObjC.Send(pasteboard, "changeCount");
        if (count == _seen)
        {
            return;
        }

        _seen = count;
        if (MacObjC.Text(MacObjC.Send(pasteboard, "stringForType:", MacObjC.NsString(TextType))) is { } text)
        {
            Changed?.Invoke(new ClipboardContent(text));
        }
    }

    private static nint Pasteboard() => MacObjC.Send(MacObjC.Class("NSPasteboard"), "generalPasteboard");
}
