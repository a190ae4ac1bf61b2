using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Braneto.Desktop.Platform;
using static Braneto.Desktop.Messaging.ToPage;

namespace Braneto.Linux.Internal;

/// <summary>
/// The output devices, from Core Audio, each known by its UID; a sound plays through AVAudioPlayer, which takes the
/// device by that UID.
/// </summary>
[SupportedOSPlatform("macos")]
internal sealed class MacAudio : IAudioOutputs
{
    private const string CoreAudio = "/System/Library/Frameworks/CoreAudio.framework/CoreAudio";
    private const string CoreFoundation = "/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation";
    private const string AVFoundation = "/System/Library/Frameworks/AVFoundation.framework/AVFoundation";

    private const uint SystemObject = 1;
    private const uint Devices = 0x64657623; // 'dev#'
    private const uint Streams = 0x73746d23; // 'stm#'
    private const uint DeviceUid = 0x75696420; // 'uid '
    private const uint ObjectName = 0x6c6e616d; // 'lnam'
    private const uint GlobalScope = 0x676c6f62; // 'glob'
    private const uint OutputScope = 0x6f757470; // 'outp'
    private const uint MainElement = 0;

    /// <summary>The players still sounding; each is released once it has finished.</summary>
    private readonly List<nint> _playing = [];

    public Task<IReadOnlyList<AudioOutput>> ListAsync() => Task.Run<IReadOnlyList<AudioOutput>>(() =>
    {
        var outputs = new List<AudioOutput>();
        foreach (var device in Ids())
        {
            // A device with output streams is one to play through.
            var streams = new Address(Streams, OutputScope);
            if (AudioObjectGetPropertyDataSize(device, ref streams, 0, nint.Zero, out var size) != 0 || size == 0)
            {
                continue;
            }

            if (Text(device, DeviceUid) is { } id)
            {
                outputs.Add(new AudioOutput(id, Text(device, ObjectName) ?? id));
            }
        }

        return outputs;
    });

    public void Play(string file, double volume, string device)
    {
        NativeLibrary.Load(AVFoundation);
        lock (_playing)
        {
            foreach (var finished in _playing.Where(player => !MacObjC.SendBool(player, "isPlaying")).ToList())
            {
                MacObjC.Send(finished, "release");
                _playing.Remove(finished);
            }

            var url = MacObjC.Send(MacObjC.Class("NSURL"), "fileURLWithPath:", MacObjC.NsString(file));
            var player = MacObjC.Send(MacObjC.Send(MacObjC.Class("AVAudioPlayer"), "alloc"),
                "initWithContentsOfURL:error:", url, nint.Zero);
            if (player == nint.Zero)
            {
                // Not a sound it can read: the chimes are a convenience.
                return;
            }

            MacObjC.Send(player, "setCurrentDevice:", MacObjC.NsString(device));
            MacObjC.Send(player, "setVolume:", (float)volume);
            MacObjC.Send(player, "play");
            _playing.Add(player);
        }
    }

    /// <summary>Every audio device's id.</summary>
    private static uint[] Ids()
    {
        var address = new Address(Devices, GlobalScope);
        if (AudioObjectGetPropertyDataSize(SystemObject, ref address, 0, nint.Zero, out var size) != 0)
        {
            return [];
        }

        var ids = new uint[size / sizeof(uint)];
        unsafe
        {
            fixed (uint* data = ids)
            {
                return AudioObjectGetPropertyData(SystemObject, ref address, 0, nint.Zero, ref size, (nint)data) == 0
                    ? ids[..(int)(size / sizeof(uint))]
                    : [];
            }
        }
    }

    /// <summary>A device's string property; Core Audio hands a CFString the caller releases.</summary>
    private static string? Text(uint device, uint property)
    {
        var address = new Address(property, GlobalScope);
        var size = (uint)nint.Size;
        nint value = 0;
        unsafe
        {
            if (AudioObjectGetPropertyData(device, ref address, 0, nint.Zero, ref size, (nint)(&value)) != 0 || value == 0)
            {
                return null;
            }
        }

        try
        {
            return MacObjC.Text(value);
        }
        finally
        {
            CFRelease(value);
        }
    }

    [StructLayout(LayoutKind.Sequential)]
    private readonly struct Address(uint selector, uint scope)
    {
        public readonly uint Selector = selector;
        public readonly uint Scope = scope;
        public readonly uint Element = MainElement;
    }

    [DllImport(CoreAudio)]
    private static extern int AudioObjectGetPropertyDataSize(uint objectId, ref Address address, uint qualifierSize,
        nint qualifier, out uint size);

    [DllImport(CoreAudio)]
    private static extern int AudioObjectGetPropertyData(uint objectId, ref Address address, uint qualifierSize,
        nint qualifier, ref uint size, nint data);

    [DllImport(CoreFoundation)]
    private static extern void CFRelease(nint value);
}
