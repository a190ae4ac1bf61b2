/*
 * Turns ssh config text into a list of named hosts. Read and Parse both feed lines to ParseLines,
 * which tokenizes each line with Split, opens a block of host indexes on each Host line, empties
 * the block on Match, and fills HostName, User and ProxyJump only where they are still unset.
 * Include lines recurse through ReadFile with the same hosts list and seen set, so an alias that
 * shows up again in an included file keeps its first entry.
 */
using System.IO;
using System.Text.RegularExpressions;
using Braneto.Desktop.Services;

namespace Braneto.Desktop;

/// <summary>A concrete host from ~/.ssh/config, with Host blocks merged by OpenSSH's first-match-wins rule.</summary>
internal sealed record SshHost(string Alias, string? HostName, string? User, string? ProxyJump = null);

/// <summary>
/// A small reader for ~/.ssh/config. It does not shell out to `ssh -G`: that requires OpenSSH on the
/// machine and a process spawn for what is local text parsing. The supported subset is
/// Host/Match/HostName/ProxyJump/User/Include, which covers the entries users actually carry around.
/// </summary>
internal static partial class SshConfig
{
    private static class Keywords
    {
        public const string Host = "host";
        public const string Match = "match";
        public const string HostName = "hostname";
        public const string ProxyJump = "proxyjump";
        public const string User = "user";
        public const string Include = "include";
    }

    /// <summary>
    /// ReadFile gives up once depth passes 8, so the top file (depth 0) plus eight nested Include
    /// levels are read, which also ends an include cycle.
    /// </summary>
    private const int MaxIncludeDepth = 8;
    private const string SshFolder = ".ssh";
    private const string ConfigFile = "config";
    private const string PublicKeyExtension = ".pub";
    /// <summary>
    /// A ProxyJump of none is skipped and leaves the field null, so a later ProxyJump line in the
    /// same block can still fill it.
    /// </summary>
    private const string NoJump = "none";

    [GeneratedRegex("^[A-Za-z0-9._@:-]+$")]
    private static partial Regex SafeAlias();

    public static string DefaultPath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), SshFolder, ConfigFile);

    /// <summary>
    /// Identity files for the key picker. Only those with their public half beside them: a private key
    /// with no .pub couldn't be authorized anywhere, so offering it would just point ssh-copy-id at a dead
    /// end.
    /// </summary>
    public static IReadOnlyList<string> Keys(string folder)
    {
        // If Storage.IsFileError accepts the exception, the picker gets an empty list instead of
        // an error.
        try
        {
            var keys = new List<string>();
            // With id_ed25519, id_ed25519.pub and a lone id_rsa in the folder, only id_ed25519 is
            // offered.
            keys.AddRange(Directory.EnumerateFiles(folder)
                .Where(f => !f.EndsWith(PublicKeyExtension, StringComparison.OrdinalIgnoreCase)
                    && File.Exists(f + PublicKeyExtension))
                .Order(StringComparer.OrdinalIgnoreCase));
            return keys;
        }
        catch (Exception ex) when (Storage.IsFileError(ex))
        {
            return [];
        }
    }

    public static IReadOnlyList<SshHost> Read(string path)
    {
        var hosts = new List<SshHost>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // The config's own folder becomes sshDir for relative Include patterns. A file error in
        // the top file or in any include stops parsing, but hosts found before it are still
        // returned.
        try { ReadFile(path, Path.GetDirectoryName(path), hosts, seen, 0); }
        catch (Exception ex) when (Storage.IsFileError(ex)) { }
        return hosts;
    }

    public static IReadOnlyList<SshHost> Parse(string text)
    {
        var hosts = new List<SshHost>();
        // With sshDir null, Include lines are ignored, so Parse never touches the disk.
        ParseLines(text.Split('\n'), sshDir: null, hosts, new(StringComparer.OrdinalIgnoreCase), 0);
        return hosts;
    }

    private static void ReadFile(string path, string? sshDir, List<SshHost> hosts, HashSet<string> seen, int depth)
    {
        if (depth > MaxIncludeDepth || !File.Exists(path)) return;
        ParseLines(File.ReadAllLines(path), sshDir, hosts, seen, depth);
    }

    private static void ParseLines(IEnumerable<string> lines, string? sshDir, List<SshHost> hosts, HashSet<string> seen, int depth)
    {
        // Holds indexes into hosts for the current Host line. It starts empty, so settings above
        // the first Host line apply to no host.
        var block = new List<int>();
        foreach (var line in lines)
        {
            var (keyword, args) = Split(line);
            if (keyword is null) continue;

            switch (keyword)
            {
                case Keywords.Host:
                    // A Host line with only wildcards or repeated aliases yields an empty block,
                    // so its settings are dropped rather than merged into other hosts.
                    block = AddHosts(args, hosts, seen);
                    break;
                case Keywords.Match:
                    block = [];
                    break;
                case Keywords.HostName:
                    // Within one block the first value wins: HostName x followed by HostName y
                    // leaves x.
                    if (args.Count > 0) Fill(block, hosts, h => h with { HostName = h.HostName ?? args[0] });
                    break;
                case Keywords.ProxyJump:
                    if (args.Count > 0 && !args[0].Equals(NoJump, StringComparison.OrdinalIgnoreCase))
                        Fill(block, hosts, h => h with { ProxyJump = h.ProxyJump ?? args[0] });
                    break;
                case Keywords.User:
                    if (args.Count > 0) Fill(block, hosts, h => h with { User = h.User ?? args[0] });
                    break;
                case Keywords.Include:
                    if (sshDir is not null)
                        foreach (var pattern in args)
                            foreach (var file in ExpandInclude(pattern, sshDir))
                                ReadFile(file, sshDir, hosts, seen, depth + 1);
                    break;
            }
        }
    }

    private static List<int> AddHosts(IEnumerable<string> patterns, List<SshHost> hosts, HashSet<string> seen)
    {
        var added = new List<int>();
        foreach (var alias in patterns)
        {
            // Wildcard patterns (`Host *`) are fragments of other entries, not entries to connect to.
            if (alias.IndexOfAny(['*', '?', '!']) >= 0 || !SafeAlias().IsMatch(alias) || !seen.Add(alias)) continue;
            hosts.Add(new SshHost(alias, null, null, null));
            // The index stays valid because hosts only ever grows by Add.
            added.Add(hosts.Count - 1);
        }
        return added;
    }

    private static void Fill(List<int> block, List<SshHost> hosts, Func<SshHost, SshHost> fill)
    {
        foreach (var i in block) hosts[i] = fill(hosts[i]);
    }

    private static (string? Keyword, List<string> Args) Split(string line)
    {
        var trimmed = line.Trim();
        if (trimmed.Length == 0 || trimmed[0] == '#') return (null, []);
        // The keyword ends at the first space, tab or '=', so HostName=example and HostName =
        // example both give keyword hostname and rest example.
        var split = trimmed.IndexOfAny([' ', '\t', '=']);
        if (split < 0) return (trimmed.ToLowerInvariant(), []);

        var keyword = trimmed[..split].ToLowerInvariant();
        var rest = trimmed[split..].TrimStart(' ', '\t', '=').TrimStart();

        var args = new List<string>();
        // A quoted argument keeps its spaces without the quotes, and an unquoted token starting
        // with # ends the line, so User bob # admin gives just bob.
        foreach (Match m in Regex.Matches(rest, "\"([^\"]*)\"|(\\S+)"))
        {
            if (m.Groups[2].Success && m.Groups[2].Value.StartsWith('#')) break;
            args.Add(m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value);
        }
        return (keyword, args);
    }

    private static IEnumerable<string> ExpandInclude(string pattern, string sshDir)
    {
        var full = pattern.StartsWith('~')
            ? Environment.GetFolderPath(Environment.SpecialFolder.UserProfile) + pattern[1..]
            : Path.IsPathRooted(pattern) ? pattern : Path.Combine(sshDir, pattern);
        var dir = Path.GetDirectoryName(full);
        var name = Path.GetFileName(full);
        if (string.IsNullOrEmpty(dir) || string.IsNullOrEmpty(name) || !Directory.Exists(dir)) return [];
        // Only the file-name part can hold wildcards, since a wildcard in the folder fails
        // Directory.Exists. Matching files are read in case-insensitive name order.
        return Directory.GetFiles(dir, name).Order(StringComparer.OrdinalIgnoreCase);
    }
}
