using Braneto.Desktop.Messaging;
using static Braneto.Desktop.Messaging.FromPage;
using Braneto.Desktop.Services;
using ToPage = Braneto.Desktop.Messaging.ToPage;

namespace Braneto.Desktop.Features;

/// <summary>
/// The page drives ssh itself, so the remote shell runs our scripts over there; their
/// events come back tagged per pane and join the same monitor the local agents feed.
/// </summary>
internal sealed class RemoteHandler : IMessageHandler
{
    private PageChannel _page;
    private readonly InOrder<AgentEvent> _remoteEvents;

    public RemoteHandler(PageChannel page, AgentMonitor agents)
    {
        _page = page;
        _remoteEvents = new InOrder<AgentEvent>(agents.OnRemoteEvent);
    }

    public void Register(MessageRouter router)
    {
        router.On<RemoteHook>(m =>
        {
            if (AgentHooks.ParseRemote(m.Id, m.Event, m.Payload) is { } agent)
                _remoteEvents.Add(agent);
        });
        router.On<RemoteInstall>(m => Task.Run(() => PostInstall(m.Id)));
        router.On<RemoteRemove>(m => _page.Post(new ToPage.RemoteRemove(m.Id, " [ -f \"$HOME/.braneto/uninstall.sh\" ] && sh \"$HOME/.braneto/uninstall.sh\"")));
    }

    private void PostInstall(string id)
    {
        try
        {
            var installer = RemoteIntegration.Payload();
            _page.Post(new ToPage.RemoteInstall(id, RemoteIntegration.InstallCommand(installer.Length), installer));
        }
        catch (Exception ex) when (Storage.IsFileError(ex))
        {
            _page.Post(new ToPage.RemoteInstallFailed(id, ex.Message));
        }
    }
}
