namespace Braneto.Desktop.Platform;

/// <summary>
/// Whether the system is asking for light UI.
/// </summary>
/// <remarks>
/// The desktop's colour-scheme preference feeds the <c>system</c> entry of
/// the theme setting: configured themes are not dictated by the system.
/// </remarks>
internal interface ISystemTheme
{
    /// <summary>
    /// A plain bool: the system either asks for light UI or it does not.
    /// </summary>
    bool PrefersLight { get; }
}
