namespace Braneto.Shared;

/// <summary>Every flag braneto-setup takes.</summary>
internal static class SetupFlags
{
    /// <summary>Runs quietly.</summary>
    public const string Quiet = "--quiet";

    /// <summary>Starts the app afterwards.</summary>
    public const string Start = "--start";

    /// <summary>Runs the setup as the window's update.</summary>
    public const string UpdateWindow = "--update-window";

    /// <summary>Supervises the window's update (re-exec, never called by hand).</summary>
    public const string UpdateSupervise = "--update-supervise";

    /// <summary>Recovers the update (re-exec, never called by hand).</summary>
    public const string UpdateRecover = "--update-recover";

    /// <summary>Installs for all users.</summary>
    public const string AllUsers = "--all-users";

    /// <summary>Takes the payload from this directory.</summary>
    public const string Dir = "--dir";
}
