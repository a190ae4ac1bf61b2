using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Microsoft.Win32;
using Braneto.Shared;

namespace Braneto.Desktop;

/// <summary>
/// The finder behind "Import from another SSH client". Four readers: PuTTY,
/// MobaXterm, SecureCRT and mRemoteNG. Three of them parse text files and run
/// on any platform; PuTTY's sessions live in the Windows registry and are only
/// read on Windows.
/// </summary>
/// <remarks>
/// The parsers take text or values, not paths: finding the files is
/// <see cref="FindAll"/>'s work, which keeps the parsing testable. A client's
/// file that does not parse is left out rather than guessed at: a session that
/// silently is not what the file said would be worse than it not appearing.
/// </remarks>
internal static partial class SshImport
{
    private const string MobaXtermIni = "MobaXterm.ini";
    private const string IniExtension = ".ini";
    private const string SecureCrtOwnFile = "__";
    private const string MRemoteNgFile = "confCons.xml";
    private const string PuTTYSsh = "ssh";
    private const string Protocol = "Protocol";
    private const string MobaSshType = "0";

    /// <summary>
    /// Every place a client left its sessions, as of now. A missing file or a
    /// registry key with nothing under it is not an error but an empty answer —
    /// the wizard then says there is nothing, rather than failing on a machine
    /// that simply never used that client.
    /// </summary>
    public static List<ImportedHost> FindAll(List<string> notes)
    {
        var hosts = new List<ImportedHost>();

        Try("PuTTY", () => hosts.AddRange(PuTTY()), notes);

        foreach (var ini in MobaXtermFiles())
            Try("MobaXterm", () => hosts.AddRange(MobaXterm(File.ReadAllText(ini))), notes);

        var secureCrt = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "VanDyke", "Config", "Sessions");
        if (Directory.Exists(secureCrt))
        {
            // Two shapes of file live here, told apart by nothing but the name:
            // a folder's own __SessionSettings__.ini, which describes the
            // folder to SecureCRT, has no host to be had from it, so it is
            // passed over before it is mistaken for one.
            foreach (var file in Directory.EnumerateFiles(secureCrt, $"*{IniExtension}", SearchOption.AllDirectories)
                .Where(f => !Path.GetFileName(f).StartsWith(SecureCrtOwnFile, StringComparison.Ordinal)))
            {
                // The path below the Sessions folder, forward slashes, extension
                // off, so a session kept inside a folder keeps its folder in the name.
                Try("SecureCRT", () =>
                {
                    var name = Path.GetRelativePath(secureCrt, file)[..^IniExtension.Length]
                        .Replace('\\', '/');
                    if (SecureCrt(name, File.ReadAllText(file)) is { } host)
                        hosts.Add(host);
                }, notes);
            }
        }

        var mremote = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "mRemoteNG", MRemoteNgFile);
        if (File.Exists(mremote))
            Try("mRemoteNG", () => hosts.AddRange(MRemoteNg(File.ReadAllText(mremote), notes)), notes);

        return hosts;
    }

    /// <summary>
    /// A port that is not one, or is the default, is no port at all: writing
    /// 22 down would restate the default without saying anything.
    /// </summary>
    private static int? PortOf(int? port) => port is > 0 and <= SshConnections.MaxPort and not SshConnections.DefaultPort ? port : null;

    /// <summary>
    /// PuTTY keeps its sessions in the registry under URL-escaped names —
    /// "My Server" is "My%20Server". On a machine that never ran PuTTY the key
    /// is simply absent, which is not an error.
    /// </summary>
    private static IEnumerable<ImportedHost> PuTTY()
    {
        if (!OperatingSystem.IsWindows())
            yield break;

        using var sessions = Registry.CurrentUser.OpenSubKey(@"Software\SimonTatham\PuTTY\Sessions");
        if (sessions is null)
            yield break;

        foreach (var name in sessions.GetSubKeyNames())
        {
            using var session = sessions.OpenSubKey(name);

            // One values map, PuTTY's names, so the conversion is a function of
            // data and the registry stays the one part a test cannot reach.
            var values = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
            foreach (var value in session?.GetValueNames() ?? [])
                values[value] = session!.GetValue(value);

            if (PuTTYSession(name, values) is { } host)
                yield return host;
        }
    }

    /// <summary>
    /// One PuTTY session's stored values, under PuTTY's own names. Null when
    /// the session is not SSH — telnet, a serial line, raw — or has no host.
    /// A session that names no protocol is taken for SSH.
    /// </summary>
    /// <remarks>
    /// The user may be written into the host field as <c>user@host</c>; it is
    /// split off there, so the connection reads the same whether the session
    /// named the user in its own field or in the host field.
    /// </remarks>
    public static ImportedHost? PuTTYSession(string encodedName, IReadOnlyDictionary<string, object?> values)
    {
        var name = Uri.UnescapeDataString(encodedName);

        // Default Settings is how PuTTY stores what every new session starts
        // from. It is no host and no name: importing it would invent both.
        if (name == "Default Settings" || Value("HostName") is not { } host || (Value(Protocol) ?? PuTTYSsh) != PuTTYSsh)
            return null;

        string? user;
        string address;
        if (host.Contains('@'))
        {
            // The LAST @ is the separator: a user name may contain one,
            // a host cannot.
            user = host[..host.LastIndexOf('@')];
            address = host[(host.LastIndexOf('@') + 1)..];
        }
        else
        {
            user = Value("UserName");
            address = host;
        }

        int? port = values.TryGetValue("PortNumber", out var value) && value is int number
            ? PortOf(number)
            : null;

        return new ImportedHost(Sources.PuTTY, name, address, user, port, Value("PublicKeyFile"));

        string? Value(string key)
            => values.TryGetValue(key, out var v)
            && v is string s && s is { Length: > 0 } ? s : null;
    }

    /// <summary>
    /// Where MobaXterm keeps its <c>MobaXterm.ini</c>: in the roaming profile
    /// and in Documents. Every one of the two that exists is read.
    /// </summary>
    private static IEnumerable<string> MobaXtermFiles() => new[]
        {
            Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "MobaXterm", MobaXtermIni),
            Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
                "MobaXterm", MobaXtermIni),
        }.Where(File.Exists);

    /// <summary>
    /// Every SSH session in one MobaXterm.ini. Bookmarks live in sections named
    /// <c>[Bookmarks]</c>, <c>[Bookmarks_1]</c>, <c>[Bookmarks_2]</c>, … — one
    /// per folder — so "starts with" is the whole test for a bookmark section.
    /// </summary>
    /// <remarks>
    /// Each entry is one line, <c>name=#icon#type%host%port%user%…</c>. The
    /// order of the fields is the field: host, port, user, then whatever the
    /// session type carries beyond them.
    /// </remarks>
    public static IEnumerable<ImportedHost> MobaXterm(string ini)
    {
        var inBookmarks = false;
        foreach (var section in ini.Split('\n'))
        {
            var line = section.Trim();
            if (line.StartsWith('['))
            {
                inBookmarks = line.StartsWith("[Bookmarks", StringComparison.OrdinalIgnoreCase);
                continue;
            }

            if (!inBookmarks)
                continue;

            var separator = line.IndexOf('=');
            if (separator <= 0)
                continue;

            // A bookmark section holds other settings too: the prefix is what
            // distinguishes an entry from the section's other business.
            var entry = line[(separator + 1)..];
            if (MobaSession().Match(entry) is not { Success: true } match || match.Groups[1].Value != MobaSshType)
                continue;

            var fields = entry[(entry.IndexOf('%') + 1)..].Split('%');
            if (fields.Length < (int)MobaField.Extra || fields[(int)MobaField.Host].Length == 0)
                continue;

            int? port = int.TryParse(fields[(int)MobaField.Port], out var number) ? PortOf(number) : null;

            // The key file has no fixed place among the extra fields, so it is
            // found by what it looks like.
            var key = fields.Skip((int)MobaField.Extra).FirstOrDefault(
                f => f.Contains(".ppk", StringComparison.OrdinalIgnoreCase) || f.Contains("id_", StringComparison.OrdinalIgnoreCase));

            var user = fields[(int)MobaField.User];
            yield return new(
                Sources.MobaXterm,
                line[..separator].Trim(),
                fields[(int)MobaField.Host],
                user.Length > 0 ? user : null,
                port,
                // MobaXterm writes _CurrentDrive_ for the drive it runs from.
                key?.Replace("_CurrentDrive_", "C"));
        }
    }

    /// <summary>
    /// Positions in a bookmark's %-separated fields; everything from
    /// <see cref="Extra"/> on depends on the session type.
    /// </summary>
    private enum MobaField : int
    {
        Host = 0,
        Port,
        User,
        Extra,
    }

    /// <summary>
    /// A bookmark's type is the digits after its second # — only SSH is
    /// importable, every other type (telnet, serial, RDP…) has no shape in
    /// the store.
    /// </summary>
    [GeneratedRegex(@"^#\d+#(\d+)%")]
    private static partial Regex MobaSession();

    /// <summary>
    /// One SecureCRT session. Null when it is not an SSH1 or SSH2 session —
    /// telnet, serial, raw — or has no host.
    /// </summary>
    /// <remarks>
    /// <c>D:"[SSH2] Port"</c> is hexadecimal — 22 is written 00000016; parsed
    /// as decimal it would be a port that does not exist.
    /// </remarks>
    public static ImportedHost? SecureCrt(string name, string ini)
    {
        string? Value(string key)
            => ini.Split('\n').Select(l => l.Trim()).FirstOrDefault(l => l.StartsWith(key + "=", StringComparison.OrdinalIgnoreCase)) is { } line
            ? line[(key.Length + 1)..].Trim() : null;

        var protocol = Value("S:\"Protocol Name\"");
        var host = Value("S:\"Hostname\"");
        if (host is not { Length: > 0 } || protocol is not ("SSH2" or "SSH1"))
            return null;

        int? port = int.TryParse(Value("D:\"[SSH2] Port\""), System.Globalization.NumberStyles.HexNumber,
            System.Globalization.CultureInfo.InvariantCulture, out var p) ? PortOf(p) : null;

        // The setting may carry more after a colon; the key is what comes first.
        // A drive letter's colon is part of the path and is passed over.
        var identity = Value("S:\"Identity Filename V2\"");
        var colon = identity?.IndexOf(':', identity is [_, ':', ..] ? 2 : 0) ?? -1;
        var key = colon >= 0 ? identity![..colon] : identity;

        var user = Value("S:\"Username\"");
        return new(Sources.SecureCrt, name, host, user is { Length: > 0 } ? user : null, port,
            string.IsNullOrEmpty(key) ? null : key);
    }

    /// <summary>
    /// Every <c>Connection</c> node in a mRemoteNG file whose protocol is SSH1
    /// or SSH2, flattened to its <c>Name</c>: the folder nesting is left
    /// behind, as every other client this importer covers is flat too.
    /// </summary>
    /// <remarks>
    /// A port that is not one, or is the default, is no port at all, and a
    /// connection with no host is left out — named, but with nothing to
    /// connect to.
    /// </remarks>
    public static IEnumerable<ImportedHost> MRemoteNg(string xml, List<string> notes)
    {
        var document = XDocument.Parse(xml);

        // An encrypted file holds no readable connections: the user is told
        // why nothing imported instead.
        if (document.Root?.Attribute(MRemote.FullFileEncryption)?.Value == MRemote.Yes)
        {
            notes.Add($"{Sources.MRemoteNg}: the connection file is encrypted; export it unencrypted to import it.");
            return [];
        }

        return document.Descendants(MRemote.Node)
            .Where(n => n.Attribute(MRemote.Type)?.Value == MRemote.Connection
                && (n.Attribute(Protocol)?.Value?.StartsWith(MRemote.SshPrefix, StringComparison.Ordinal) ?? false))
            .Select(n => new ImportedHost(
                    Sources.MRemoteNg,
                    n.Attribute(MRemote.Name)?.Value ?? "",
                    n.Attribute(MRemote.Hostname)?.Value ?? "",
                    n.Attribute(MRemote.Username)?.Value is { Length: > 0 } user ? user : null,
                    int.TryParse(n.Attribute(MRemote.Port)?.Value, out var port) ? PortOf(port) : null,
                    null))
            // A connection with no host has nothing to connect to.
            .Where(h => h.Host.Length > 0)
            .ToList();
    }

    /// <summary>
    /// The element, attribute and value names mRemoteNG writes into
    /// <c>confCons.xml</c>, kept as written because they are a file format.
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

        /// <summary>Protocol SSH1 and SSH2 — the prefix catches both.</summary>
        public const string SshPrefix = "SSH";
        public const string Yes = "true";
    }

    /// <summary>
    /// The source label each imported host carries.
    /// </summary>
    private static class Sources
    {
        public const string PuTTY = "PuTTY";
        public const string MobaXterm = "MobaXterm";
        public const string SecureCrt = "SecureCRT";
        public const string MRemoteNg = "mRemoteNG";
    }
}
