using Braneto.Shared;

namespace Braneto.Desktop.Updates;

/// <summary>How the downloaded Setup is started to update this copy: as the window's update, starting the app
/// again afterwards; for every user, and so as administrator, when the running copy is the one for every user.</summary>
internal sealed record SetupCommand(string File, string Arguments, bool AsAdministrator)
{
    public static SetupCommand For(string setup, InstallScope copy) => copy == InstallScope.Machine
        ? new(setup, string.Join(' ', SetupFlags.UpdateWindow, SetupFlags.Start, SetupFlags.AllUsers), true)
        : new(setup, string.Join(' ', SetupFlags.UpdateWindow, SetupFlags.Start), false);
}
