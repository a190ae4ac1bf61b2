using System.Runtime.Versioning;

namespace Braneto.Linux.Internal;

/// <summary>The name macOS shows for the app in its menu bar, for a program that runs outside an app bundle.</summary>
[SupportedOSPlatform("macos")]
internal static class MacAppName
{
    /// <summary>Sets the process's name, which the menu bar reads when the app starts: before any window.</summary>
    public static void Set(string name)
    {
        MacObjC.Load();
        MacObjC.Send(MacObjC.Send(MacObjC.Class("NSProcessInfo"), "processInfo"), "setProcessName:", MacObjC.NsString(name));
    }
}
