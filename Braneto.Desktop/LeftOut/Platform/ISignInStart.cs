namespace Braneto.Desktop.Platform;

/// <summary>
/// The Windows sign-in item, which the settings' "Start Braneto when I sign
/// in" option controls, pointed at the given executable.
/// </summary>
internal interface ISignInStart
{
    /// <summary>
    /// With wanted false the item is turned off. hostExe is what it launches at sign-in.
    /// </summary>
    void Set(bool wanted, string hostExe);
}
