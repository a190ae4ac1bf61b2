namespace Braneto.Desktop.Platform;

/// <summary>Showing a path the page names, whichever kind of thing it is.</summary>
internal static class DesktopShellPaths
{
    /// <summary>Opens a folder in the shell's file browser, or shows a file selected in its
    /// folder. A path that isn't there shows nothing.</summary>
    public static void ShowPath(this IDesktopShell desktop, string? path)
    {
        if (Directory.Exists(path))
            desktop.OpenFolder(path);
        else if (File.Exists(path))
            desktop.RevealFile(path);
    }
}
