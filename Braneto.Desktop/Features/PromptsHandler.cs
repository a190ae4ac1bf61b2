using Braneto.Desktop.Messaging;
using Braneto.Desktop.Services;

namespace Braneto.Desktop.Features;

/// <summary>
/// The prompts typed into a terminal's agent, kept in the vault as they are sent, and the
/// steps the agent took for them, read from its Claude transcripts.
/// </summary>
internal sealed class PromptsHandler(PageChannel page, PromptHistory history, ISettingsStore settings) : IMessageHandler
{
    public void Register(MessageRouter router)
    {
        router.On<FromPage.PromptAdd>(m => Storage.Try(() => history.Add(m.Id ?? "", m.Session, m.Text ?? "",
            settings.Current.Session.RedactSecrets, settings.Current.Session.HistoryDays)));
        router.On<FromPage.PromptsList>(m => Task.Run(() => List(m)));
    }

    private void List(FromPage.PromptsList m)
    {
        var sessions = m.Sessions ?? [];
        IReadOnlyList<AgentPrompt> prompts = [];
        string? error = null;
        try
        {
            prompts = Prompts(m.Id ?? "", sessions);
        }
        catch (Exception e) when (Storage.IsFileError(e))
        {
            error = e.Message;
        }
        page.Post(new ToPage.PromptsListed(m.RequestId ?? "", prompts, error, Steps(sessions)));
    }

    /// <summary>
    /// What was typed in <paramref name="pane"/> for these agent sessions, oldest first. A prompt
    /// kept without its session can't be told apart, so it is kept; with no sessions, the pane's
    /// every prompt.
    /// </summary>
    public IReadOnlyList<AgentPrompt> Prompts(string pane, IReadOnlyList<string> sessions) =>
        history.Of(pane, settings.Current.Session.HistoryDays)
            .Where(p => sessions.Count == 0 || p.Session is null || sessions.Contains(p.Session))
            .Select(p => new AgentPrompt(p.Text, p.At))
            .ToList();

    /// <summary>
    /// The steps of these sessions' transcripts, in time order. A resumed session's transcript
    /// repeats the lines of the one it resumed, so a step read twice is kept once.
    /// </summary>
    public static IReadOnlyList<AgentStep> Steps(IReadOnlyList<string> sessions)
    {
        var projects = UsageTracker.ProjectsDirectory();
        return sessions
            .Select(session => UsageTracker.FindTranscript(projects, session))
            .OfType<string>()
            .Distinct()
            .SelectMany(TranscriptSteps.ReadKeyed)
            .DistinctBy(step => step.Item2)
            .Select(step => step.Item1)
            .OrderBy(step => step.At, StringComparer.Ordinal)
            .TakeLast(TranscriptSteps.MaxSteps)
            .ToList();
    }
}
