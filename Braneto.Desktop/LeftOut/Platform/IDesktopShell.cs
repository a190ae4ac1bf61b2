namespace Braneto.Desktop.Platform;

/// <summary>
/// What the desktop does for windows Braneto is not drawing. Nothing in
/// Braneto.Desktop opens a folder or URL itself; everything that needs to asks
/// one of these.
/// </summary>
internal interface IDesktopShell
{
    /// <summary>
    /// Open a folder in the desktop's own file manager.
    /// </summary>
    void OpenFolder(string folder);

    /// <summary>
    /// Select a file in the desktop's own file manager, opening its folder with
    /// the file highlighted rather than running the file.
    /// </summary>
    void RevealFile(string file);

    /// <summary>
    /// Open a URL with whatever the user runs it in.
    /// </summary>
    void OpenUrl(Uri url);
}
