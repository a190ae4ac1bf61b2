using Braneto.Desktop.Messaging;
using Braneto.Desktop.Platform;
using Braneto.Desktop.Services;

namespace Braneto.Desktop.Features;

/// <summary>
/// The user's actions (design §4.13): the one the page names, filled in from the terminal it was started from, opened in the
/// browser when it's a web page and started as a program otherwise. Whatever stops one is told to the page in the user's words.
/// </summary>
internal sealed class ActionHandler(PageChannel page, ISettingsStore settings, IDesktopShell shell, GitStatus status, LocalGit git)
    : IMessageHandler
{
    private const string Remote = "origin";

    public void Register(MessageRouter router)
    {
        // Off the message loop: a program's start and the git questions behind {repo} and {branch} both take time.
        router.On<FromPage.ActionRun>(m => Task.Run(() => Run(m)));
        router.On<FromPage.ActionDefaults>(_ => page.Post(new ToPage.ActionDefaults(Actions.Defaults)));
    }

    private void Run(FromPage.ActionRun m)
    {
        var action = settings.Current.Commands.Actions.FirstOrDefault(a => a.Id == m.Id);

        if (action is null)
        {
            page.Post(new ToPage.ActionFailed(m.Id ?? "", "That action isn’t in Settings any more."));
            return;
        }

        try
        {
            var (repo, branch) = UsesGit(action) && !string.IsNullOrWhiteSpace(m.Folder) ? GitOf(m.Folder) : (null, null);
            var launch = Actions.Prepare(action,
                Actions.Values(new ActionContext(m.Selection, m.Folder, m.Port, m.Image), repo, branch));

            if (launch.Url is { } url)
            {
                shell.OpenUrl(url);
            }
            else
            {
                ProgramLauncher.Start(launch.Program!, launch.Arguments ?? [], launch.Folder);
            }
        }
        catch (ActionUnavailableException e)
        {
            page.Post(new ToPage.ActionFailed(action.Name, e.Message));
        }
    }

    /// <summary>Whether the action names the repository or the branch, the only ones that ask git.</summary>
    private static bool UsesGit(ActionSetting action) =>
        Actions.PlaceholdersIn(action).Any(p => p is ActionPlaceholders.Repo or ActionPlaceholders.Branch);

    /// <summary>The web page of the folder's repository and the branch it's on; either null when there isn't one, which
    /// <see cref="Actions.Prepare"/> then says.</summary>
    private (string? Repo, string? Branch) GitOf(string folder)
    {
        if (status.Of(folder) is not { } state)
        {
            return (null, null);
        }

        string? remote = null;

        try
        {
            remote = git.Text(state.Root, "remote", "get-url", Remote);
        }
        catch (IOException)
        {
            // No such remote.
        }

        return (Actions.WebPageOfRemote(remote), state.Detached ? null : state.Branch);
    }
}
