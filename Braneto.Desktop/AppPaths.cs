using System.Text;
using Braneto.Shared;

namespace Braneto.Desktop;

/// <summary>Where the app keeps its data and finds what ships beside it, and how it writes a file.</summary>
internal static class AppPaths
{
    private const string Folder = "Braneto";
    private const string LinuxFolder = "braneto";

    /// <summary>The app's own data: settings, the vault, logs. <c>BRANETO_DATA_DIR</c> moves it.</summary>
    public static string DataDirectory { get; } = Environment.GetEnvironmentVariable(Product.DataDirVariable) is { Length: > 0 } set
        ? Path.GetFullPath(set)
        : OperatingSystem.IsWindows() ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), Folder)
        : OperatingSystem.IsMacOS() ? Path.Combine(Home, "Library", "Application Support", Folder)
        : Path.Combine(Environment.GetEnvironmentVariable("XDG_DATA_HOME") is { Length: > 0 } data ? data : Path.Combine(Home, ".local", "share"), LinuxFolder);

    /// <summary>Where a report or a file the user names without a folder goes.</summary>
    public static string DocumentsFolder => Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments) is { Length: > 0 } documents ? documents : Home;

    public static string LogsFolder => Path.Combine(DataDirectory, "logs");
    public static string RecordingsFolder => Path.Combine(DataDirectory, "recordings");

    /// <summary>The saved window placement.</summary>
    public static string WindowFile => Path.Combine(DataDirectory, "window.json");

    /// <summary>The page, beside the program.</summary>
    public static string WebRoot => Path.Combine(AppContext.BaseDirectory, "wwwroot");

    /// <summary>The shell scripts that ship with the program.</summary>
    public static string ShellScripts => Path.Combine(AppContext.BaseDirectory, "shell");

    public static string Assets => Path.Combine(AppContext.BaseDirectory, "assets");
    public static string IconFile => Path.Combine(Assets, "braneto.ico");

    private static string Home => Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);

    /// <summary>A program's file name on this platform.</summary>
    public static string Exe(string name) => OperatingSystem.IsWindows() ? name + ".exe" : name;

    /// <summary>A folder as the user wrote it (<c>~</c> and variables expanded), or the home folder when it isn't there.</summary>
    public static string ResolveWorkingDirectory(string? folder) =>
        Expand(folder) is { } expanded && Directory.Exists(expanded) ? expanded : Home;

    /// <summary>
    /// The folder a shell starts in: the one asked for, else the fallback, else the home folder;
    /// FellBack says the one asked for is gone. No folder asked for starts at home.
    /// </summary>
    public static (string Folder, bool FellBack) StartFolder(string? folder, string? fallback = null)
    {
        if (Expand(folder) is not { } asked) return (Home, false);
        if (Directory.Exists(asked)) return (asked, false);
        return (Expand(fallback) is { } other && Directory.Exists(other) ? other : Home, true);
    }

    private static string? Expand(string? folder)
    {
        if (string.IsNullOrWhiteSpace(folder)) return null;
        var expanded = Environment.ExpandEnvironmentVariables(folder.Trim());
        if (expanded == "~" || expanded.StartsWith("~/") || expanded.StartsWith("~\\")) expanded = Home + expanded[1..];
        try { return Path.GetFullPath(expanded); }
        catch (Exception e) when (e is ArgumentException or NotSupportedException or PathTooLongException) { return null; }
    }

    /// <summary>Writes the whole file or nothing: a reader never sees half of it.</summary>
    public static void WriteAtomically(string path, string text) => WriteAtomically(path, Utf8Output.Encoding.GetBytes(text));

    public static void WriteAtomically(string path, byte[] bytes)
    {
        var full = Path.GetFullPath(path);
        Directory.CreateDirectory(Path.GetDirectoryName(full)!);
        var temporary = full + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.WriteAllBytes(temporary, bytes);
            File.Move(temporary, full, overwrite: true);
        }
        finally
        {
            if (File.Exists(temporary)) File.Delete(temporary);
        }
    }
}
