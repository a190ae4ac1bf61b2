using Braneto.Desktop.Messaging;
using Braneto.Desktop.Services;
using Braneto.Shared;

namespace Braneto.Desktop.Features;

/// <summary>
/// Claude Code's permission rules for a folder, as Codex's rules, and the copy of the chosen
/// ones into the repository's Codex rules file. Both read the settings off the message loop.
/// </summary>
internal sealed class AgentRulesHandler(PageChannel page) : IMessageHandler
{
    private const string NoFolder = "There is no folder to copy the rules into.";

    public void Register(MessageRouter router)
    {
        router.On<FromPage.AgentRulesRead>(m => Task.Run(() => Read(m.Folder)));
        router.On<FromPage.AgentRulesCopy>(m => Task.Run(() => Copy(m.Folder, m.Rules ?? [])));
    }

    private void Read(string? folder)
    {
        var plan = AgentRules.Read(folder, ClaudeCodeFiles.ConfigDirectory());
        page.Post(new ToPage.AgentRulesList(folder ?? "", plan.Rules.Select(View).ToList(), plan.File ?? "", plan.Existing));
    }

    /// <summary>
    /// The settings are read again, so what is written is what can be copied now: a choice names
    /// a rule by its text and decision, and a rule that can't be copied any more is left out.
    /// </summary>
    private void Copy(string? folder, IReadOnlyList<AgentRuleChoice> choices)
    {
        var plan = AgentRules.Read(folder, ClaudeCodeFiles.ConfigDirectory());
        if (plan.File is not { } file)
        {
            page.Post(new ToPage.AgentRulesCopied(0, "", NoFolder));
            return;
        }
        var chosen = plan.Rules
            .Where(r => r.Prefix is not null && choices.Any(c => c.Text == r.Text && c.Decision == r.Decision))
            .ToList();
        try
        {
            page.Post(new ToPage.AgentRulesCopied(AgentRulesFile.Add(file, chosen), file));
        }
        catch (Exception e) when (Storage.IsFileError(e))
        {
            page.Post(new ToPage.AgentRulesCopied(0, file, e.Message));
        }
    }

    /// <summary>A rule as the page lists it: the command Codex's rule would match, or why there is none.</summary>
    private static AgentRuleView View(AgentRules.Rule rule) =>
        new(rule.Text, rule.Decision, rule.Source, rule.Prefix is null ? null! : string.Join(' ', rule.Prefix), rule.Why!);
}
