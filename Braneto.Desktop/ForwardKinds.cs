namespace Braneto.Desktop;

/// The three OpenSSH forwarding directions. Shared by the UI picker, form validation,
/// and command rendering so the accepted protocol tokens stay in one place.
internal static class ForwardKinds
{
    /// <summary>
    /// These are the ssh option letters, used as -L, -R and -D.
    /// </summary>
    public const string Local = "L", Remote = "R", Dynamic = "D";
    /// Ordered for the UI picker.
    public static readonly IReadOnlyList<string> All = [Local, Remote, Dynamic];
}
