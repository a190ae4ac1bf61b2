using Braneto.Desktop.Services;

namespace Braneto.Desktop;

/// The repository's file of Codex rules that Claude Code's rules are copied
/// into. Codex reads every `.rules` file under `.codex/rules` of a project
/// it trusts. A copied rule is one `prefix_rule` a line.
internal static class AgentRulesFile
{
    private const string CodexFolder = ".codex";
    private const string RulesFolder = "rules";
    private const string FileName = "default.rules";
    private const char Comment = '#';

    /// The rules file of the repository folder `project`.
    public static string PathIn(string project) => Path.Combine(project, CodexFolder, RulesFolder, FileName);

    /// How many lines the file already has, blank lines and comments aside;
    /// none when there is no file or it can't be read.
    public static int CountIn(string file)
    {
        try
        {
            return File.ReadLines(file).Count(IsRuleLine);
        }
        catch (Exception e) when (Storage.IsFileError(e))
        {
            return 0;
        }
    }

    /// Adds each rule to the end of the file, which is made if there is none.
    /// A rule the file already has is not added again. How many were added.
    public static int Add(string file, IEnumerable<AgentRules.Rule> rules)
    {
        var text = File.Exists(file) ? File.ReadAllText(file) : "";
        var present = text.Split('\n').Select(l => l.Trim()).ToHashSet(StringComparer.Ordinal);
        var added = rules.Select(LineOf).Distinct().Where(l => !present.Contains(l)).ToList();
        if (added.Count == 0) return 0;
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        var separator = text.Length > 0 && !text.EndsWith('\n') ? "\n" : "";
        File.AppendAllText(file, separator + string.Join("\n", added) + "\n");
        return added.Count;
    }

    /// A rule as Codex writes it. Its words are plain (AgentRules.Translate
    /// lets through no quote, backslash or control character), so each is
    /// quoted as it is.
    private static string LineOf(AgentRules.Rule rule) =>
        $"prefix_rule(pattern = [{string.Join(", ", rule.Prefix!.Select(w => $"\"{w}\""))}], decision = \"{rule.Decision}\")";

    private static bool IsRuleLine(string line) => line.Trim() is { Length: > 0 } text && text[0] != Comment;
}
