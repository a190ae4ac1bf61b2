namespace Braneto.Desktop.Updates;

/// <summary>Which of Setup's installations is running: the one for this user, the one for every user, or neither
/// (a copy run from somewhere else).</summary>
internal enum InstallScope
{
    None,
    User,
    Machine,
}

/// <summary>Matches the running program's folder against the install locations Setup recorded.</summary>
internal static class InstalledCopy
{
    /// <param name="running">The folder the running program is in.</param>
    /// <param name="perUser">Where Setup installed for this user, if it did.</param>
    /// <param name="perMachine">Where Setup installed for every user, if it did.</param>
    public static InstallScope Match(string running, string? perUser, string? perMachine) =>
        Same(running, perUser) ? InstallScope.User
        : Same(running, perMachine) ? InstallScope.Machine
        : InstallScope.None;

    private static bool Same(string folder, string? installed) =>
        installed is { Length: > 0 }
        && string.Equals(Normal(folder), Normal(installed), StringComparison.OrdinalIgnoreCase);

    private static string Normal(string folder) => Path.TrimEndingDirectorySeparator(Path.GetFullPath(folder));
}
