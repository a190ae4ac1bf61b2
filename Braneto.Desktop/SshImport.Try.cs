using System.Security;
using System.Xml;
using Braneto.Desktop.Services;

namespace Braneto.Desktop;

internal static partial class SshImport
{
    /// <summary>
    /// Reads one client's sessions. A file that cannot be read, a registry key
    /// that is refused, or XML that does not parse leaves that client's hosts
    /// out and says why in the notes, under the client's name, so one broken
    /// file never costs the other clients theirs.
    /// </summary>
    private static void Try(string source, Action read, List<string> notes)
    {
        try
        {
            read();
        }
        catch (Exception e) when (Storage.IsFileError(e) || e is XmlException or SecurityException)
        {
            notes.Add($"{source}: {e.Message}");
        }
    }
}
