using System.Text.Json;
using System.Text.RegularExpressions;

namespace Braneto.Desktop;

/// Turns Claude Code's permission rules (allow, ask and deny) into rules
/// that Codex's execpolicy can use. Only plain command rules for Bash or
/// PowerShell are copied.
///
/// Codex matches a prefix of exact command tokens, while Claude matches
/// shell-quoted globs. An allow is therefore not copied when it limits what
/// it matches: an exact command, its spacing, a rule for PowerShell (which
/// Claude matches by any case or alias), or a command that runs others. An
/// allow that an ask or a deny narrows is not copied either.
///
/// Where the restrictions can't be checked (managed settings, unreadable
/// files, or too many rules to tell), no allow is copied. Asks and denies are
/// kept in every case.
internal static partial class AgentRules
{
    public static class Decisions
    {
        public const string Allow = "allow";
        public const string Prompt = "prompt";
        public const string Forbidden = "forbidden";
    }

    /// One rule from the settings, with its decision and where it came from.
    /// Prefix holds the command words that Codex's rule would match. When it
    /// is null, Why says why the rule isn't copied.
    internal sealed record Rule(string Text, string Decision, string Source, IReadOnlyList<string>? Prefix, string? Why);

    /// The rules as Codex understands them, the repository's file that would
    /// hold them, and how many lines that file already has, so the
    /// confirmation can say what's there.
    internal sealed record Plan(IReadOnlyList<Rule> Rules, string? File, int Existing);

    /// A settings file, the name it is shown by, and whether its allows count.
    private sealed record Settings(string Path, string Source, bool Allows);

    private static readonly (string Key, string Decision)[] Lists = [("allow", Decisions.Allow), ("ask", Decisions.Prompt), ("deny", Decisions.Forbidden)];
    private const string PermissionsKey = "permissions";
    private const string ManagedOnlyKey = "allowManagedPermissionRulesOnly";
    private const string GitFolder = ".git";

    /// Commands that read or write files. If there is a file rule anywhere
    /// in the settings, an allow for one of these isn't copied.
    private static readonly HashSet<string> FileCommands = new(StringComparer.OrdinalIgnoreCase)
    {
        "cat", "head", "tail", "less", "more", "tee", "cp", "mv", "ln", "dd", "sed", "awk", "grep", "rg", "xxd", "od",
        "strings", "base64", "tar", "zip", "unzip", "sort", "uniq", "cut", "wc", "diff", "nl", "tac", "bat", "type",
        "touch", "truncate", "install", "rsync", "scp",
    };

    /// A rule's inner text of the form `name:value`, with no wildcard after
    /// the colon.
    [GeneratedRegex("^\\w+:[^*\\s]\\S*$")]
    private static partial Regex ByParameter();
    [GeneratedRegex("^(?:Read|Edit|Write|MultiEdit|NotebookEdit|Glob|Grep)(?:\\(|$)")]
    private static partial Regex FileRule();

    internal const long MaxSettingsBytes = 1 << 20;
    internal const int MaxRules = 2000;
    private const string EveryCommand = "It's for every command; Codex's rules are for one each.";
    private const string NotACommand = "Not for a command: files, the web and tools are for Codex's sandbox.";
    private const string NotPlainCommand = "Not one plain command: it has wildcards, quotes, escapes or operators in it.";
    private const string OnlyExact = "It allows this exact command only; Codex's rule would allow whatever follows it too.";
    private const string PowerShellTool = "PowerShell";
    private const string PowerShellAllow = "Claude Code matches PowerShell rules whatever the case and by alias; Codex's rule wouldn't mean the same.";
    private const string RunsOthers = "Claude Code still asks for some of what this command can run or delete; Codex's rule wouldn't.";
    private const string Managed = "Your organization manages Claude Code's settings here; what it restricts can't be read for sure, so no allow is copied.";
    private const string ManagedOnly = "Your organization's settings say only its own rules count.";
    private const string TooMany = "There are too many rules to tell what restricts what, so no allow is copied.";
    private const string Spacing = "Its spacing is part of the rule in Claude Code; Codex's rule wouldn't keep it.";
    private const string ReadsFiles = "Claude Code checks the files this command reads or writes against your file rules; Codex's rule wouldn't.";
    private const string AlwaysChecked = "tee";
    private static readonly HashSet<string> RunOthers = new(StringComparer.OrdinalIgnoreCase)
    {
        "find", "watch", "setsid", "ionice", "flock", "xargs", "env", "sudo", "doas", "su", "runuser",
        "nice", "nohup", "timeout", "time", "stdbuf", "command", "builtin", "exec", "eval", "chroot",
        "unshare", "nsenter", "strace", "ltrace", "script", "parallel", "entr",
    };

    /// A rule for Bash or PowerShell, and the text between its parentheses.
    [GeneratedRegex("^(Bash|PowerShell)(?:\\((.*)\\))?$", RegexOptions.Singleline)]
    private static partial Regex CommandRule();
    /// <summary>
    /// Tab is left out of the control range, so a tab reaches the spacing check instead of being
    /// counted as not plain.
    /// </summary>
    [GeneratedRegex("[*?|&;<>$(){}\\[\\]`'\"\\\\#~!\\x00-\\x08\\x0A-\\x1F\\x7F]")]
    private static partial Regex NotPlain();
    [GeneratedRegex("^\\w+=")]
    private static partial Regex Assignment();

    /// The repository folder used for agent rules: the nearest folder upward
    /// that has a .git, or the folder itself if none does. Null when there is
    /// no folder.
    internal static string? ProjectOf(string? folder)
    {
        if (string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder)) return null;
        for (var folderInfo = new DirectoryInfo(folder); folderInfo is not null; folderInfo = folderInfo.Parent)
        {
            var git = Path.Combine(folderInfo.FullName, GitFolder);
            // A .git file counts as well as a .git folder.
            if (Directory.Exists(git) || File.Exists(git)) return folderInfo.FullName;
        }
        // When no folder up to the root has .git, the folder itself is used.
        return Path.GetFullPath(folder);
    }

    /// What Claude Code allows, as Codex's rules, and the file to hold them.
    /// The user's settings and the repository's own settings give allows.
    /// The open folder and its parents give only asks and denies.
    /// A rule named in two files is counted once.
    public static Plan Read(string? folder, string claudeDirectory, bool? managed = null)
    {
        var project = ProjectOf(folder);
        var files = (IEnumerable<Settings>)[new Settings(Path.Combine(claudeDirectory, "settings.json"), "your Claude Code settings", true)];
        if (project is not null)
        {
            var name = new DirectoryInfo(project).Name;
            files = files.Concat([new Settings(Path.Combine(project, ".claude", "settings.json"), name, true),
                                  new Settings(Path.Combine(project, ".claude", "settings.local.json"), name, true)]);
        }
        // The walk starts at the open folder and goes up to the root. Folders above the project
        // add asks and denies only.
        for (var folderInfo = folder is null || project is null ? null : new DirectoryInfo(folder); folderInfo is not null; folderInfo = folderInfo.Parent)
        {
            // Read both the shared file and the local one, for Claude Code honours both.
            files = files.Concat([new Settings(Path.Combine(folderInfo.FullName, ".claude", "settings.json"), folderInfo.Name, false),
                                  new Settings(Path.Combine(folderInfo.FullName, ".claude", "settings.local.json"), folderInfo.Name, false)]);
        }
        var comparer = OperatingSystem.IsWindows() ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal;
        var collected = new List<Rule>();
        // A given value takes the place of looking for managed settings.
        string? unsure = (managed ?? ClaudeManagedSettings.Present()) ? Managed : null;
        // A file is read once, by its full path, ignoring case on Windows. The project's own files
        // come before the folder walk, so their entries, which give allows, are the ones kept when
        // the walk reaches the project folder again.
        foreach (var file in files.DistinctBy(static f => Path.GetFullPath(f.Path), comparer))
        {
            var (rules, unsureHere) = ReadFile(file);
            collected.AddRange(rules);
            // The first reason found is kept; later files can't replace it.
            unsure ??= unsureHere;
        }
        // The same text under two decisions is kept as two rules, and the first source seen is the
        // one shown.
        var distinct = collected.DistinctBy(static r => (r.Text, r.Decision)).ToList();
        // The count is taken after duplicates are removed.
        unsure ??= distinct.Count > MaxRules ? TooMany : null;
        var changed = unsure is null
            ? Constrain(distinct)
            : distinct.Select(r => r.Decision == Decisions.Allow && r.Prefix is not null ? r with { Prefix = null, Why = unsure } : r).ToList();
        var rulesFile = project is null ? null : AgentRulesFile.PathIn(project);
        // At most MaxRules rules are returned, even when there were more.
        return new(changed.Take(MaxRules).ToList(), rulesFile, rulesFile is null ? 0 : AgentRulesFile.CountIn(rulesFile));
    }

    /// What one settings file says, or why that isn't known: it can't be
    /// read, it is too large, or it says only managed rules count. In any of
    /// these cases no allow is copied.
    private static (IReadOnlyList<Rule>, string?) ReadFile(Settings file)
    {
        try
        {
            // Sharing write and delete lets the file be read while another program holds it open.
            using var stream = new FileStream(file.Path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete);
            // The size is checked before anything is read; the limit is 1 << 20 = 1,048,576 bytes.
            if (stream.Length > MaxSettingsBytes)
                return ([], $"{file.Path} is too large to read, so what it restricts isn't known and no allow is copied.");
            using var reader = new StreamReader(stream, System.Text.Encoding.UTF8);
            var (rules, managedOnly) = FromSettings(reader.ReadToEnd(), file.Source, file.Allows);
            return (rules, managedOnly ? ManagedOnly : null);
        }
        catch (Exception exception) when (exception is FileNotFoundException or DirectoryNotFoundException)
        {
            return ([], null);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException or NotSupportedException or ArgumentException)
        {
            return ([], $"{file.Path} couldn't be read, so what it restricts isn't known and no allow is copied.");
        }
    }

    /// The rules of one settings file, and whether it sets
    /// allowManagedPermissionRulesOnly. Allows are read only when the file
    /// may give them.
    internal static (IReadOnlyList<Rule>, bool) FromSettings(string json, string source, bool allows = true)
    {
        using var document = JsonDocument.Parse(json);
        // A root that isn't an object gives no rules and no managed-only flag.
        if (document.RootElement.ValueKind != JsonValueKind.Object) return ([], false);
        // Only a JSON true counts; "true" as a string doesn't.
        var managedOnly = document.RootElement.TryGetProperty(ManagedOnlyKey, out var flag) && flag.ValueKind == JsonValueKind.True;
        if (!document.RootElement.TryGetProperty(PermissionsKey, out var permissions) || permissions.ValueKind != JsonValueKind.Object) return ([], managedOnly);
        var rules = new List<Rule>();
        foreach (var (key, decision) in Lists.Where(l => allows || l.Decision != Decisions.Allow))
            if (permissions.TryGetProperty(key, out var entries) && entries.ValueKind == JsonValueKind.Array)
                foreach (var item in entries.EnumerateArray().Where(e => e.ValueKind == JsonValueKind.String).Select(e => e.GetString() ?? ""))
                {
                    var (prefix, why) = Translate(item, decision);
                    rules.Add(new(item, decision, source, prefix, why));
                }
        return (rules, managedOnly);
    }

    /// A rule as Codex would match it: its command words, or why it can't be
    /// copied.
    ///
    /// Only `Bash(...)` and `PowerShell(...)` rules with one plain command
    /// are read. An ask or a deny keeps its words as they are.
    ///
    /// An allow is copied only when it ends in a wildcard, keeps single
    /// spacing, is not for PowerShell, and is not for a command that runs
    /// others.
    internal static (IReadOnlyList<string>?, string?) Translate(string rule, string decision = Decisions.Allow)
    {
        // Singleline lets the inner text span lines; a newline is then caught as not plain.
        var match = CommandRule().Match(rule.Trim());
        if (!match.Success) return (null, NotACommand);
        var inner = match.Groups[2].Value.Trim();
        var trailing = true;
        // Only one suffix is taken off, so `git:*` and `git *` both give `git`. Without either
        // suffix, the rule matches the exact command only.
        foreach (var suffix in new[] { ":*", " *" })
            if (inner.EndsWith(suffix, StringComparison.Ordinal))
            {
                inner = inner[..^suffix.Length].TrimEnd();
                trailing = false;
                break;
            }
        // A bare `Bash` has an empty group here, and `Bash(*)` leaves `*`, since a lone `*` ends
        // in neither suffix.
        if ((inner.Length == 0) || (inner == "*")) return (null, EveryCommand);
        var words = inner.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
        // An opening `NAME=` word sets a variable rather than naming the command.
        if (NotPlain().IsMatch(inner) || Assignment().IsMatch(words[0])) return (null, NotPlainCommand);
        // Asks and denies skip the spacing check, since splitting on any whitespace keeps their
        // words.
        if (decision != Decisions.Allow) return (words, null);
        // A tab or a double space makes the text differ from its words joined by single spaces.
        if (inner != string.Join(' ', words)) return (null, Spacing);
        // The checks run in this order, so the first reason found is the one shown: no trailing
        // wildcard, then PowerShell, then a command that runs others. The file name of the first
        // word is what counts, so `/usr/bin/sudo *` is caught like `sudo *`.
        var reason = trailing ? OnlyExact : match.Groups[1].Value == PowerShellTool ? PowerShellAllow : RunOthers.Contains(Path.GetFileName(words[0])) ? RunsOthers : null;
        return reason is null ? (words, null) : (null, reason);
    }

    /// The plain words a command rule starts with, up to the first word that
    /// isn't plain or the first word that ends in `:*`. Null where the rule
    /// isn't for Bash or PowerShell.
    internal static IReadOnlyList<string>? LeadingWords(string rule)
    {
        var match = CommandRule().Match(rule.Trim());
        if (!match.Success) return null;
        var words = new List<string>();
        foreach (var word in match.Groups[2].Value.Trim().Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries))
        {
            // `git push:*` gives ["git", "push"], and `npm run *` stops at the `*` with ["npm",
            // "run"]. A word ending in `:*` is the last one taken.
            var bare = word.EndsWith(":*", StringComparison.Ordinal) ? word[..^2] : word;
            if (bare.Length == 0 || NotPlain().IsMatch(bare) || Assignment().IsMatch(bare)) break;
            words.Add(bare);
            if (bare.Length != word.Length) break;
        }
        return words;
    }

    /// The rules, with allows that can't be copied as they are dropped to a
    /// reason. An allow is dropped in two cases:
    /// - its command is `tee`, or it reads or writes files while a file rule
    ///   exists, for Claude Code checks those files and Codex wouldn't;
    /// - an ask or a deny overlaps it, for Codex's rule would allow more
    ///   than Claude Code does.
    internal static IReadOnlyList<Rule> Constrain(IReadOnlyList<Rule> rules)
    {
        var limits = rules
            .Select(r => (r.Text, Limits: LimitOf(r)))
            .Where(l => l.Limits is not null).ToList();
        // Only an ask or a deny for a file tool counts here; an allow for one doesn't.
        var fileRules = rules.Any(r => r.Decision != Decisions.Allow && FileRule().IsMatch(r.Text.Trim()));
        return rules.Select(rule =>
        {
            if (rule.Decision != Decisions.Allow || rule.Prefix is null) return rule;
            // The file name is taken, so `/bin/cat` counts as `cat`.
            var tool = Path.GetFileName(rule.Prefix[0]);
            // `tee` is dropped even when there are no file rules.
            if (string.Equals(tool, AlwaysChecked, StringComparison.OrdinalIgnoreCase) || (fileRules && FileCommands.Contains(tool)))
                return rule with { Prefix = null, Why = ReadsFiles };
            // A default tuple has a null Text, so a null restricter means no ask or deny overlaps.
            // An empty limit overlaps every allow.
            var (restricter, _) = limits.FirstOrDefault(l => Overlap(rule.Prefix, l.Limits!));
            return restricter is null ? rule : rule with { Prefix = null, Why = $"{restricter} restricts it and can't be copied as it is, so Codex would allow more than Claude Code does." };
        }).ToList();
    }

    /// The words of an ask or a deny that limit the allows, or null where it
    /// limits none of them. An empty list limits every allow.
    internal static IReadOnlyList<string>? LimitOf(Rule rule)
    {
        if (rule.Decision == Decisions.Allow) return null;
        var text = rule.Text.Trim();
        // A tool pattern such as `B*` can match any Bash command, so it limits every allow.
        if (NamesACommandToolByPattern(text)) return [];
        var match = CommandRule().Match(text);
        if (!match.Success) return null;
        // A `name:value` rule isn't read word by word, so it limits every allow.
        if (ByParameter().IsMatch(match.Groups[2].Value.Trim())) return [];
        // A plain Bash ask or deny is copied as it is, so Codex holds it
        // itself. A PowerShell one matches by case and alias, so it still limits.
        if (rule.Prefix is not null && match.Groups[1].Value != PowerShellTool) return null;
        return LeadingWords(text);
    }

    /// A rule that names its tool by a pattern rather than by name, and whose
    /// pattern matches Bash or PowerShell (`*Monitor*`, `B*`).
    private static bool NamesACommandToolByPattern(string rule)
    {
        var open = rule.IndexOf('(', StringComparison.Ordinal);
        var name = open < 0 ? rule : rule[..open];
        if (!name.Contains('*') && !name.Contains('?')) return false;
        // Only `*` and `?` act as wildcards; everything else in the name is escaped. The timeout
        // bounds the match time.
        var pattern = new Regex("^" + Regex.Escape(name).Replace("\\*", ".*").Replace("\\?", ".") + "$", RegexOptions.CultureInvariant, TimeSpan.FromSeconds(1));
        return CommandTools.Any(pattern.IsMatch);
    }

    private static readonly string[] CommandTools = ["Bash", "PowerShell"];

    /// One word list starts the other, compared whatever the case.
    private static bool Overlap(IReadOnlyList<string> a, IReadOnlyList<string> b) =>
        a.Zip(b).All(pair => string.Equals(pair.First, pair.Second, StringComparison.OrdinalIgnoreCase));
}
