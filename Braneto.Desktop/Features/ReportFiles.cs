namespace Braneto.Desktop.Features;

/// <summary>Where a saved result lands: a path with ~ and environment variables expanded, and a bare name under the Documents folder.</summary>
internal static class ReportFiles
{
    public static string Resolve(string path)
    {
        // Variables are expanded before the ~ check, so a variable whose value starts with ~ also
        // lands in the user profile.
        string trimmed = Environment.ExpandEnvironmentVariables(path.Trim());

        // Only a lone ~ or ~ followed by a separator counts; "~name" stays a relative name under
        // Documents.
        if (trimmed == "~" || trimmed.StartsWith("~/", StringComparison.Ordinal) || trimmed.StartsWith("~\\", StringComparison.Ordinal))
        {
            // The slice keeps the separator, so "~/out.txt" becomes the profile folder plus
            // "/out.txt".
            trimmed = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile) + trimmed[1..];
        }

        // A name with no folder lands with the rest of these tasks' output, never wherever the app happens to stand.
        string full = Path.IsPathRooted(trimmed) ? trimmed : Path.Combine(AppPaths.DocumentsFolder, trimmed);
        return Path.GetFullPath(full);
    }

    /// <summary>Appends to the file one task keeps, or creates it.</summary>
    public static void Save(string path, string text)
    {
        if (File.Exists(path))
        {
            // The newline keeps one run's text from running into the last line of the previous
            // one.
            File.AppendAllText(path, Environment.NewLine + text);
            return;
        }

        AppPaths.WriteAtomically(path, text);
    }
}
