/*
 * Reads saved SSH session definitions from four desktop clients' stores (registry values, INI text
 * and an XML file) and turns each SSH entry into an ImportedHost, with no network access. FindAll
 * drives the search: it runs every source in a fixed order, wraps each read in Try with its source
 * label and the shared notes list, and appends to one result list. The parsers are public and take
 * raw text or values, so they can be fed without touching the machine. PortOf normalises every
 * port, so null means "use the default".
 */
using System.Globalization;
using System.Text.RegularExpressions;
using System.Xml.Linq;

using Microsoft.Win32;

namespace Braneto.Desktop;

// Turning existing SSH setups into hosts needs no network.
internal static partial class SshImport
{
    const string MobaXtermIni = "MobaXterm.ini";
    const string IniExtension = ".ini";
    /// <summary>
    /// FindAll skips SecureCrt session files whose names start with this prefix.
    /// </summary>
    const string SecureCrtOwnFile = "__";
    const string MRemoteNgFile = "confCons.xml";
    const string PuTTYSsh = "ssh";
    const string Protocol = "Protocol";
    const string MobaSshType = "0";

    /// <summary>
    /// Hosts come back in source order: registry sessions, each settings file found, every session
    /// INI, then the XML file. Nothing merges duplicates across sources.
    /// </summary>
    public static List<ImportedHost> FindAll(List<string> notes)
    {
        var hosts = new List<ImportedHost>();
        Try(Sources.PuTTY, () => hosts.AddRange(PuTTY()), notes);
        foreach (var ini in MobaXtermFiles())
            Try(Sources.MobaXterm, () => hosts.AddRange(MobaXterm(File.ReadAllText(ini))), notes);
        var secureCrt = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "VanDyke", "Config", "Sessions");
        if (Directory.Exists(secureCrt))
            foreach (var file in Directory.EnumerateFiles(secureCrt, "*" + IniExtension, SearchOption.AllDirectories)
                                          .Where(f => !Path.GetFileName(f).StartsWith(SecureCrtOwnFile, StringComparison.Ordinal)))
                Try(Sources.SecureCrt, () =>
                {
                    var relative = Path.GetRelativePath(secureCrt, file);
                    // For example, Sessions\Work\web.ini has the relative path "Work\web.ini",
                    // which becomes the name "Work/web", so subfolders survive as path segments.
                    var name = relative[..^IniExtension.Length].Replace('\\', '/');
                    if (SecureCrt(name, File.ReadAllText(file)) is { } host) hosts.Add(host);
                }, notes);
        var mremote = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "mRemoteNG", MRemoteNgFile);
        if (File.Exists(mremote))
            Try(Sources.MRemoteNg, () => hosts.AddRange(MRemoteNg(File.ReadAllText(mremote), notes)), notes);
        return hosts;
    }

    /// <summary>
    /// 2222 stays 2222, while 22, 0 and 70000 all become null.
    /// </summary>
    static int? PortOf(int? port) => port is > 0 and <= 65535 && port != 22 ? port : null;

    // Session names are percent-encoded, and "Default Settings" is where
    // PuTTY keeps your defaults.
    static IEnumerable<ImportedHost> PuTTY()
    {
        // The registry exists only on Windows, so elsewhere this source yields nothing.
        if (!OperatingSystem.IsWindows()) yield break;
        const string Sessions = @"Software\SimonTatham\PuTTY\Sessions";
        using var root = Registry.CurrentUser.OpenSubKey(Sessions);
        if (root is null) yield break;
        foreach (var name in root.GetSubKeyNames())
        {
            using var key = root.OpenSubKey(name);
            // Case-insensitive keys let lookups such as "HostName" match however the registry
            // spells the value names.
            var values = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
            // If the subkey cannot be opened, key is null and values stays empty, so PuTTYSession
            // finds no HostName and returns null.
            foreach (var value in key?.GetValueNames() ?? Array.Empty<string>())
                values[value] = key!.GetValue(value);
            if (PuTTYSession(name, values) is { } host) yield return host;
        }
    }

    // MobaXterm keeps its settings file either in the roaming profile or
    // under Documents.
    static IEnumerable<string> MobaXtermFiles() => new[]
    {
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "MobaXterm", MobaXtermIni),
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "MobaXterm", MobaXtermIni),
    }.Where(File.Exists);

    // SecureCRT keeps each host as one INI under ...\VanDyke\Config\Sessions.
    public static ImportedHost? SecureCrt(string name, string ini)
    {
        var protocol = SecureCrtValue(@"S:""Protocol Name""");
        var host = SecureCrtValue(@"S:""Hostname""");
        // Only SSH1 or SSH2 sessions with a non-empty hostname are imported.
        if (host is not { Length: > 0 } || protocol is not ("SSH2" or "SSH1")) return null;
        // The D: values are hex text, so "000008ae" parses to 2222 and "00000016" parses to 22,
        // which PortOf drops.
        var port = int.TryParse(SecureCrtValue(@"D:""[SSH2] Port"""), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var portNumber) ? PortOf(portNumber) : null;
        // The cut starts at the first colon from index 2 onward, so a drive-letter colon survives:
        // "C:\k\id:x" becomes "C:\k\id". Math.Min keeps the start index valid for strings shorter
        // than two characters.
        var key = SecureCrtValue(@"S:""Identity Filename V2""") is { } identity ? identity[..(identity.IndexOf(':', Math.Min(2, identity.Length)) is var colon and >= 0 ? colon : identity.Length)] : null;
        var user = SecureCrtValue(@"S:""Username""");
        return new ImportedHost("SecureCRT", name, host, user is { Length: > 0 } ? user : null, port, string.IsNullOrEmpty(key) ? null : key);

        // Each setting sits on a line of its own as S:"Name"=text or D:"Name"=hex.
        string? SecureCrtValue(string key) => ini.Split('\n')
            .Select(l => l.Trim())
            .FirstOrDefault(l => l.StartsWith(key + "=", StringComparison.OrdinalIgnoreCase))?[(key.Length + 1)..].Trim();
    }

    // mRemoteNG keeps its whole layout -- folders included -- in one XML
    // file it can also encrypt whole.
    public static IEnumerable<ImportedHost> MRemoteNg(string xml, List<string> notes)
    {
        // Malformed XML throws here, and the exception goes back to the Try in FindAll.
        var document = XDocument.Parse(xml);
        // A root FullFileEncryption="true" means no node is readable, so the reader leaves a note
        // and returns nothing.
        if ((string?)document.Root?.Attribute(MRemote.FullFileEncryption) == MRemote.Yes)
        {
            notes.Add("mRemoteNG: the connection file is encrypted; export it unencrypted to import it.");
            return Array.Empty<ImportedHost>();
        }
        // Descendants finds connections at any folder depth. Protocol must start with "SSH"
        // (ordinal, so case-sensitive), nodes with an empty hostname are dropped, and no key path
        // is carried. ToList runs the query now, so any failure surfaces inside the caller's Try.
        return document.Descendants(MRemote.Node)
            .Where(n => (string?)n.Attribute(MRemote.Type) == MRemote.Connection &&
                        ((string?)n.Attribute(Protocol))?.StartsWith(MRemote.SshPrefix, StringComparison.Ordinal) == true)
            .Select(n => new ImportedHost(Sources.MRemoteNg,
                (string?)n.Attribute(MRemote.Name) ?? "",
                (string?)n.Attribute(MRemote.Hostname) ?? "",
                (string?)n.Attribute(MRemote.Username) is { Length: > 0 } user ? user : null,
                int.TryParse((string?)n.Attribute(MRemote.Port), out var port) ? PortOf(port) : null,
                null))
            .Where(h => h.Host.Length > 0)
            .ToList();
    }

    // Each bookmark line is name=#image#type%host%port%user%...; type 0 is
    // SSH, and a private-key path spells its drive letter _CurrentDrive_.
    public static IEnumerable<ImportedHost> MobaXterm(string ini)
    {
        // Set by any section header starting "[Bookmarks" (for example "[Bookmarks_1]") and
        // cleared by any other header.
        var inBookmarks = false;
        foreach (var raw in ini.Split('\n'))
        {
            var line = raw.Trim();
            if (line.StartsWith('['))
                inBookmarks = line.StartsWith("[Bookmarks", StringComparison.OrdinalIgnoreCase);
            else if (inBookmarks && line.IndexOf('=') is var equals && equals > 0)
            {
                var value = line[(equals + 1)..];
                var session = MobaSession().Match(value);
                // The regex captures the number between the second '#' and the first '%'. Only
                // type "0" goes on.
                if (session.Success && session.Groups[1].Value == MobaSshType)
                {
                    // For "#109#0%host1%2222%alice%..." the fields are
                    // ["host1","2222","alice",...], indexed by MobaField.
                    var fields = value[(value.IndexOf('%') + 1)..].Split('%');
                    // At least three fields are needed before Host, Port and User can be indexed.
                    if (fields.Length >= 3 && fields[(int)MobaField.Host].Length > 0)
                    {
                        var port = int.TryParse(fields[(int)MobaField.Port], out var n) ? PortOf(n) : null;
                        // The first field from index 3 on that mentions ".ppk" or "id_" is taken
                        // as the key path.
                        var user = fields.Skip((int)MobaField.Extra)
                            .FirstOrDefault(f => f.Contains(".ppk", StringComparison.OrdinalIgnoreCase) || f.Contains("id_", StringComparison.OrdinalIgnoreCase));
                        var principal = fields[(int)MobaField.User];
                        yield return new ImportedHost(Sources.MobaXterm, line[..equals].Trim(),
                            fields[(int)MobaField.Host], principal.Length > 0 ? principal : null, port,
                            user?.Replace("_CurrentDrive_", "C"));
                    }
                }
            }
        }
    }

    [GeneratedRegex("^#\\d+#(\\d+)%")]
    private static partial Regex MobaSession();

    // A HostName of user@host carries its own user; otherwise UserName does.
    // Only ssh sessions count (a missing Protocol means ssh).
    public static ImportedHost? PuTTYSession(string encodedName, IReadOnlyDictionary<string, object?> values)
    {
        // "My%20Server" becomes "My Server".
        var name = Uri.UnescapeDataString(encodedName);
        if (name == "Default Settings") return null;
        // HostName must be a non-empty string. A missing or empty Protocol counts as ssh, and any
        // other protocol is rejected.
        if (ValueOf("HostName") is not { } hostName ||
            (ValueOf(Protocol) ?? PuTTYSsh) != PuTTYSsh)
            return null;
        string? user, host;
        if (hostName.Contains('@'))
        {
            // LastIndexOf splits at the final '@', so "a@b@host" gives the user "a@b" and the host
            // "host".
            user = hostName[..hostName.LastIndexOf('@')];
            host = hostName[(hostName.LastIndexOf('@') + 1)..];
        }
        else
        {
            user = ValueOf("UserName");
            host = hostName;
        }
        // The port is used only when the registry returned an int, as a DWORD does. A string value
        // leaves it null.
        int? port = values.TryGetValue("PortNumber", out var p) && p is int n ? PortOf(n) : null;
        return new ImportedHost(Sources.PuTTY, name, host, user, port,
            ValueOf("PublicKeyFile"));

        string? ValueOf(string key) =>
            values.TryGetValue(key, out var value) && value is string { Length: > 0 } text ? text : null;
    }

    /// <summary>
    /// XML element and attribute names and values for the mRemoteNG reader, compared exactly.
    /// </summary>
    private static class MRemote
    {
        public const string Node = "Node";
        public const string Type = "Type";
        public const string Connection = "Connection";
        public const string Name = "Name";
        public const string Hostname = "Hostname";
        public const string Username = "Username";
        public const string Port = "Port";
        public const string FullFileEncryption = "FullFileEncryption";
        public const string SshPrefix = "SSH";
        public const string Yes = "true";
    }

    /// <summary>
    /// Positions within the '%'-separated fields that follow the first '%'.
    /// </summary>
    private enum MobaField
    {
        Host = 0,
        Port = 1,
        User = 2,
        Extra = 3,
    }

    /// <summary>
    /// Source labels stored on each ImportedHost and passed to Try.
    /// </summary>
    private static class Sources
    {
        public const string PuTTY = "PuTTY";
        public const string MobaXterm = "MobaXterm";
        public const string SecureCrt = "SecureCRT";
        public const string MRemoteNg = "mRemoteNG";
    }
}
