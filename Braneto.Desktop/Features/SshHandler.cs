/*
 * Handles the SSH settings page's messages. It finds hosts to import, saves or forgets a
 * connection's password in the credential store, reports which connections have one, reads known
 * keys and config, and starts and stops port forwards. Forward changes reach ReportState through
 * the callback given to ForwardManager, which records each one in _forwardStates and posts it. A
 * status request sends the credential report and a copy of those states, so a page opened later
 * still sees forwards already running. Start launches the forwards marked to start on their own,
 * and Dispose disposes the forward manager.
 */
using System.Collections.Concurrent;
using System.IO;
using Braneto.Desktop.Messaging;
using static Braneto.Desktop.Messaging.FromPage;
using static Braneto.Desktop.Messaging.ToPage;
using Braneto.Desktop.Services;

namespace Braneto.Desktop.Features;

/// <summary>
/// The settings page's SSH area: discovering hosts, managing the saved password and
/// running port-forward tunnels. The password is a secret - it goes to the credential
/// store and never to the settings file, and only the presence of a stored one is
/// reported back.
/// </summary>
internal sealed class SshHandler : IMessageHandler, IStartable, IDisposable
{
    /// <summary>
    /// Reported as a forward's failure when its settings entry or target profile is missing, or the
    /// profile does not run the SSH command.
    /// </summary>
    private const string GoneTarget = "Its SSH host or connection no longer exists.";

    private readonly PageChannel _page;
    private readonly ISettingsStore _settings;
    private readonly ProfileCatalog _profiles;
    private readonly Credentials _credentials;
    private readonly ForwardManager _forwards;
    /// <summary>
    /// Latest state per forward id; ReportState may write to it from another thread, so it is
    /// concurrent.
    /// </summary>
    private readonly ConcurrentDictionary<string, ForwardState> _forwardStates = new();

    public SshHandler(
        PageChannel page,
        ISettingsStore settings,
        ProfileCatalog profiles,
        Credentials credentials)
    {
        _page = page;
        _settings = settings;
        _profiles = profiles;
        _credentials = credentials;
        _forwards = new ForwardManager(ReportState);
    }

    public void Register(MessageRouter router)
    {
        // Runs on the thread pool; hosts and the errors met while finding them are posted together
        // in one reply.
        router.On<Messaging.FromPage.SshImport>(_ => Task.Run(() =>
        {
            var errors = new List<string>();
            var hosts = SshImport.FindAll(errors);

            _page.Post(new SshImported(hosts, errors));
        }));

        router.On<SshPassword>(m => SavePassword(m.Connection, m.User, m.Password));
        router.On<SshPasswordForget>(m =>
        {
            // An unknown connection id is ignored and no status is posted.
            var connection = _settings.Current.Ssh.Connections?.FirstOrDefault(c => c.Id == m.Connection);

            if (connection is not null)
            {
                // Refused turns a failed change into an SshError for the page; the status is
                // posted either way, so it shows what was actually stored.
                _credentials.Change(() => _credentials.Store.Delete(connection.CredentialTarget), Refused);
                PostCredentialStatus();
            }
        });

        router.On<SshStatus>(_ =>
        {
            PostCredentialStatus();

            // Copied so the page gets a snapshot rather than the live concurrent dictionary.
            _page.Post(new ForwardAll(new Dictionary<string, ForwardState>(_forwardStates)));
        });

        router.On<Messaging.FromPage.SshKnown>(_ => Task.Run(() =>
        {
            var path = SshConfig.DefaultPath;

            _page.Post(new Messaging.ToPage.SshKnown(SshConfig.Keys(Path.GetDirectoryName(path)!), SshConfig.Read(path)));
        }));

        router.On<ForwardStart>(m => StartForward(m.Id));
        router.On<ForwardStop>(m => _forwards.Stop(m.Id));
    }

    public void Start()
    {
        foreach (var forward in _settings.Current.Ssh.Forwards ?? [])
        {
            if (forward.AutoStart)
            {
                StartForward(forward.Id);
            }
        }
    }

    private void Refused(string message)
    {
        _page.Post(new SshError(message));
    }

    /// <summary>
    /// Forwards run off the UI thread, so every report carries the forward's id, the
    /// state is kept for pages opened after it changed, and every one goes to the page.
    /// </summary>
    private void ReportState(string id, string state, string message)
    {
        _forwardStates[id] = new ForwardState(state, message);

        _page.Post(new ForwardStatus(id, state, message));
    }

    /// <summary>
    /// Runs the forward's SSH session with the target profile's own command line.
    /// </summary>
    private void StartForward(string id)
    {
        var forward = _settings.Current.Ssh.Forwards?.FirstOrDefault(f => f.Id == id);
        var profile = forward is null ? null : _profiles.All.FirstOrDefault(p => p.Id == forward.Target);
        // The forward gets the profile's command line with this prefix removed, compared
        // case-insensitively, so it receives only the arguments that follow the SSH command.
        var prefix = SessionProfiles.SshCommand + " ";

        if (forward is null || profile is null
            || !profile.CommandLine.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
        {
            // Sent through ReportState so the failure is also kept for pages opened later.
            ReportState(id, "failed", GoneTarget);

            return;
        }

        _forwards.Start(forward, profile.CommandLine[prefix.Length..], profile.Environment);
    }

    private void SavePassword(string connectionId, string? user, string? password)
    {
        var connection = _settings.Current.Ssh.Connections?.FirstOrDefault(c => c.Id == connectionId);

        // An unknown connection or an empty password saves nothing and posts no status.
        if (connection is null || string.IsNullOrEmpty(password))
        {
            return;
        }

        _credentials.Change(
            () => _credentials.Store.Save(
                connection.CredentialTarget,
                user ?? connection.User ?? "",
                password,
                "Saved by Braneto for an SSH connection"),
            Refused);

        PostCredentialStatus();
    }

    private void PostCredentialStatus()
    {
        // Only connections whose identity is "wincred" are listed; Has answers false for each one
        // while the store is unavailable.
        var saved = (_settings.Current.Ssh.Connections ?? [])
            .Where(c => c.Identity == "wincred")
            .ToDictionary(c => c.Id, c => _credentials.Has(c.CredentialTarget));

        _page.Post(new SshCredentials(saved, _credentials.Store.IsAvailable, _credentials.Store.Name));
    }

    public void Dispose()
    {
        _forwards.Dispose();
    }
}
