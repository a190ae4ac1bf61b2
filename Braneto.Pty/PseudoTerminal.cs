using Braneto.Pty.Unix;
using Braneto.Pty.Windows;

namespace Braneto.Pty;

/// <summary>Opens a pseudoterminal with the shell running on it, on whichever OS this is.</summary>
public static class PseudoTerminal
{
    public static IPty Start(PtyOptions options)
    {
        // Windows is checked first. Any OS other than Windows, Linux and macOS throws rather than
        // getting a backend.
        if (OperatingSystem.IsWindows()) return ConPty.Start(options);
        if (OperatingSystem.IsLinux() || OperatingSystem.IsMacOS()) return UnixPty.Start(options);
        throw new PlatformNotSupportedException("Braneto's terminals run on Windows, Linux and macOS.");
    }
}
