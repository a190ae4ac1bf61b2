namespace Braneto.Desktop;

/// <summary>
/// Whether the organisation running this Claude Code has claimed its settings, seen by where
/// the copies are kept rather than by reading them: a set this process cannot read is still a
/// set that wins.
/// </summary>
internal static class ClaudeManagedSettings
{
    public static bool Present()
    {
        string[] folders = OperatingSystem.IsWindows()
            ?
            [
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "ClaudeCode"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "ClaudeCode"),
            ]
            : OperatingSystem.IsMacOS()
                ? ["/Library/Application Support/ClaudeCode"]
                : ["/etc/claude-code"];

        // Either the single file or the drop-in folder counts. Only existence is checked, never
        // the contents.
        if (folders.Any(folder =>
                File.Exists(Path.Combine(folder, "managed-settings.json")) ||
                Directory.Exists(Path.Combine(folder, "managed-settings.d"))))
            return true;

        // On macOS a policy may also come as a plist, machine-wide or for this user.
        if (OperatingSystem.IsMacOS())
            return File.Exists(Path.Combine("/Library/Managed Preferences", "com.anthropic.claudecode.plist")) ||
                   File.Exists(Path.Combine("/Library/Managed Preferences",
                       Environment.UserName, "com.anthropic.claudecode.plist"));

        if (!OperatingSystem.IsWindows()) return false;

        // An existing key counts even if empty, since OpenSubKey gives null only when it is
        // missing.
        using var local = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Policies\ClaudeCode");
        using var user = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"SOFTWARE\Policies\ClaudeCode");
        return local is not null || user is not null;
    }
}
