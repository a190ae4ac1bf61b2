using System.Text.Json;
using static Braneto.Desktop.Messaging.FromPage;
using static Braneto.Desktop.Messaging.ToPage;
using Braneto.Desktop.Services;

namespace Braneto.Desktop.Platform;

using Json = System.Text.Json.JsonSerializer;

/// <summary>The shell's own ways of putting things on the desktop — opening a folder or a file, showing a file in it, moving one to the bin, knowing the Downloads folder.</summary>
internal interface IDesktopShell
{
    /// <summary>Opens <paramref name="folder"/> in the shell's file browser.</summary>
    void OpenFolder(string folder);

    /// <summary>Shows <paramref name="file"/> selected in its folder.</summary>
    void RevealFile(string file);

    /// <summary>Opens <paramref name="file"/> with whatever Windows says opens it.</summary>
    void OpenFile(string file);

    /// <summary>Moves to the bin.</summary>
    void Trash(string path);

    /// <summary>The user's Downloads folder.</summary>
    string DownloadsFolder { get; }

    /// <summary>Opens <paramref name="url"/> in the default browser.</summary>
    void OpenUrl(Uri url);
}
