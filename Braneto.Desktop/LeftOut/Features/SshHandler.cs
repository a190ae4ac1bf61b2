/*
 * Handles the SSH page's messages: host import runs on a thread-pool thread, password saves and
 * removals go through Credentials.Change and are followed by a fresh credential status, and
 * refusals come back as SshError. Port forwards are started and stopped by a ForwardManager whose
 * only callback is Report, which both records each forward's latest state and posts it. SshStatus
 * replays that record alongside credential status. Start launches the auto-start forwards, and
 * Dispose hands teardown to the ForwardManager.
 */
using System.Collections.Concurrent;
using Braneto.Desktop.Messaging;
using static Braneto.Desktop.Messaging.FromPage;
using static Braneto.Desktop.Messaging.ToPage;
using Braneto.Desktop.Services;
using Braneto.Shared;

namespace Braneto.Desktop.Features;

/// <summary>
/// Handles the SSH page - importing hosts, saved passwords, and port forwards.
/// </summary>
/// <remarks>
/// Passwords go to the credential store, never into settings.json.
/// </remarks>
internal sealed class SshHandler : IMessageHandler, IStartable, IDisposable
{
    private const string GoneTarget = "Its SSH host or connection no longer exists.";

    private readonly PageChannel _page;
    private readonly ISettingsStore _settings;
    private readonly ProfileCatalog _profiles;
    private readonly Credentials _credentials;
    private readonly ForwardManager _forwards;

    /// <summary>The last reported state of each run - replayed whole to the page on ssh:status.</summary>
    private readonly ConcurrentDictionary<string, ForwardState> _forwardStates = new();

    public SshHandler(PageChannel page, ISettingsStore settings, ProfileCatalog profiles, Credentials credentials)
    {
        _page = page;
        _settings = settings;
        _profiles = profiles;
        _credentials = credentials;
        // Every state the manager reports passes through Report, so the record replayed on
        // SshStatus always matches what the page was last told.
        _forwards = new ForwardManager((id, state, message) => Report(id, state, message));
    }

    public void Register(MessageRouter router)
    {
        router.On<Messaging.FromPage.SshImport>(async _ =>
        {
            await Task.Run(() =>
            {
                // The sources list is handed to FindAll and then posted next to the imported
                // hosts.
                List<string> sources = [];
                var imported = SshImport.FindAll(sources);
                _page.Post(new SshImported(imported, sources));
            }).ConfigureAwait(false);
        });

        router.On<SshPassword>(m => SavePassword(m.Connection, m.User, m.Password));

        router.On<SshPasswordForget>(m =>
        {
            var forgotten = _settings.Current.Ssh.Connections?.FirstOrDefault(c => c.Id == m.Connection);
            // An unknown connection id ends here without posting anything, not even a status.
            if (forgotten == null) return;
            _credentials.Change(() => _credentials.Store.Delete(forgotten.CredentialTarget), Refused);
            PostCredentialStatus();
        });

        router.On<SshStatus>(_ =>
        {
            PostCredentialStatus();
            // Copying into a new Dictionary posts a snapshot rather than the live concurrent map.
            _page.Post(new ForwardAll(new Dictionary<string, ForwardState>(_forwardStates)));
        });

        router.On<ForwardStart>(m => StartForward(m.Id));
        router.On<ForwardStop>(m => _forwards.Stop(m.Id));
    }

    /// <summary>Starts the forwards set to start with the app.</summary>
    public void Start()
    {
        // A null Forwards list means no forward is started.
        foreach (var forward in (_settings.Current.Ssh.Forwards ?? []).Where(f => f.AutoStart))
        {
            StartForward(forward.Id);
        }
    }

    private void Refused(string message) => _page.Post(new SshError(message));

    private void Report(string id, string state, string message)
    {
        _forwardStates[id] = new ForwardState(state, message);
        _page.Post(new ForwardStatus(id, state, message));
    }

    /// <summary>
    /// The one place a forward's command comes from is its target profile's own stored
    /// CommandLine, checked to be an SSH command on every start rather than taken from a mere id.
    /// </summary>
    private void StartForward(string id)
    {
        var forward = _settings.Current.Ssh.Forwards?.FirstOrDefault(f => f.Id == id);
        var profile = forward == null ? null : _profiles.All.FirstOrDefault(p => p.Id == forward.Target);
        var prefix = SessionProfiles.SshCommand + " ";
        // The prefix match ignores case and needs the trailing space, so a command line that is
        // only the SSH command with no arguments is rejected and reported as failed.
        if (forward == null || profile == null || !profile.CommandLine.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
        {
            Report(id, "failed", GoneTarget);
            return;
        }

        // Only the arguments after the prefix, plus the profile's environment, reach the manager.
        _forwards.Start(forward, profile.CommandLine.Substring(prefix.Length), profile.Environment);
    }

    private void SavePassword(string connectionId, string user, string password)
    {
        var connection = _settings.Current.Ssh.Connections?.FirstOrDefault(c => c.Id == connectionId);
        // A missing connection or an empty password is dropped silently, with no status post.
        if (connection == null || string.IsNullOrEmpty(password)) return;
        _credentials.Change(
            () => _credentials.Store.Save(connection.CredentialTarget, user ?? connection.User ?? "", password,
                "Saved by Braneto for an SSH connection"),
            Refused);
        PostCredentialStatus();
    }

    /// <summary>
    /// Only connections whose Identity is "wincred" are listed, each mapped from id to whether its
    /// credential exists.
    /// </summary>
    private void PostCredentialStatus() => _page.Post(new SshCredentials(
        (_settings.Current.Ssh.Connections ?? [])
            .Where(c => c.Identity == "wincred")
            .ToDictionary(c => c.Id, c => _credentials.Has(c.CredentialTarget)),
        _credentials.Store.IsAvailable, _credentials.Store.Name));

    public void Dispose() => _forwards.Dispose();
}
