using System.Text.Json;
using Braneto.Desktop.Messaging;

namespace Braneto.Desktop.Features;

/// <summary>Starts, feeds and stops terminal shells: PTY, WSL, serial, network and hosted sessions.</summary>
sealed class TerminalHandler(Services.PageChannel page, Services.ISettingsStore settings, TerminalSessions terminals,
    ProfileCatalog profiles, BackgroundHost host, AgentMonitor agents, ActivityWatcher activity, TmuxClients tmux) : IMessageHandler
{
    /// <summary>Registers terminal message handlers.</summary>
    public void Register(MessageRouter router)
    {
        router.On<FromPage.Start>(m => Start(m.Id, m.Profile, m.Cwd, m.Cols, m.Rows, Variables(m.Env), m.FallbackCwd));
        router.On<FromPage.Input>(m => Type(m.Id, m.Data ?? ""));
        router.On<FromPage.Resize>(m => terminals.Resize(m.Id, m.Cols, m.Rows));
        router.On<FromPage.Kill>(m => terminals.Close(m.Id));
        router.On<FromPage.FilesDrop>((m, files) => page.Post(new ToPage.FilesDropped(m.Id, files ?? m.Paths ?? Array.Empty<string>())));
        router.On<FromPage.SerialBreak>(m => WithStream(m.Id, s => _ = Task.Run(s.SendBreak)));
        router.On<FromPage.SerialHex>(m => WithStream(m.Id, s => s.Hex = m.On));
        router.On<FromPage.SerialEol>(m => WithStream(m.Id, s => s.LineEnding = LineEndings.OrDefault(m.Eol)));
        router.On<FromPage.HostShutdown>(_ => ShutDownHost());
        router.On<FromPage.TmuxStart>(m => tmux.Start(m.Id, m.Command ?? "tmux -C new -A -s main",
            data => page.Post(new ToPage.TmuxData(m.Id, data)),
            code => page.Post(new ToPage.TmuxExit(m.Id, code)),
            error => page.Post(new ToPage.TmuxFailed(m.Id, -1, error))));
        router.On<FromPage.TmuxWrite>(m => tmux.Write(m.Id, m.Text ?? ""));
        router.On<FromPage.TmuxStop>(m => tmux.Stop(m.Id));
    }

    /// <summary>Sends terminal input and wakes activity scanning after Enter.</summary>
    void Type(string id, string data)
    {
        var session = terminals.Get(id);
        if (session == null) return;
        session.Write(data);
        if (data.Contains('\r')) activity.Nudge();
    }

    /// <summary>Runs an action when the session is a byte stream (serial or network).</summary>
    void WithStream(string id, Action<ByteStreamSession> act)
    {
        if (terminals.Get(id) is ByteStreamSession stream) act(stream);
    }

    /// <summary>Starts a tab's shell: its own PTY or a hosted session.</summary>
    void Start(string id, string profileId, string cwd, int cols, int rows, Dictionary<string, string>? variables, string? fallbackCwd)
    {
        // A tab's shell or server that has gone since fails rather than opening somewhere else; no profile is the default one.
        if (!string.IsNullOrEmpty(profileId) && !profiles.Has(profileId)) { page.Post(new ToPage.Error(id, "Its shell or server isn't on this PC any more.")); return; }
        var profile = profiles.Find(profileId);
        terminals.Starting(id, profile);
        try
        {
            var startingIn = (profile.Source == "wsl" && profile.WorkingDirectory == null) ? WslFolders.LinuxFolder(cwd) : null;
            var folder = profile.WorkingDirectory ?? (startingIn == null ? cwd : null);
            var (workingDirectory, fellBack) = AppPaths.StartFolder(folder, profile.WorkingDirectory == null ? fallbackCwd : null);
            if (fellBack) page.Post(new ToPage.StartFolder(id, folder, workingDirectory));
            var environment = agents.WithAgent(WithVariables(SessionLaunch.EnvironmentFor(profile, Braneto.Shared.AppVersion.Current), variables), id);
            var (commandLine, env) = SessionLaunch.Launch(profile, environment, settings.Current);
            if (startingIn != null) commandLine = WslFolders.StartingIn(commandLine, startingIn);
            if (ByteStream(profile, output => Output(id, output)) is { } stream) { terminals.Started(id, stream, 0); return; }
            var timer = System.Diagnostics.Stopwatch.StartNew();
            var (session, pid) = StartShell(id, new(commandLine, cols, rows, workingDirectory, env), output => Output(id, output), (code, exitedPid) => Exit(id, code, exitedPid));
            StartupLog.Mark($"shell {id} ({profile.Name}, {session.GetType().Name}) in {timer.ElapsedMilliseconds} ms");
            terminals.Started(id, session, pid);
        }
        catch (Exception e) { page.Post(new ToPage.Error(id, e.Message)); }
    }

    /// <summary>Overlays profile or tab variables on the launch environment.</summary>
    static IReadOnlyDictionary<string, string> WithVariables(IReadOnlyDictionary<string, string> environment, Dictionary<string, string>? variables)
    {
        if (variables == null || variables.Count == 0) return environment;
        var merged = new Dictionary<string, string>(environment, StringComparer.OrdinalIgnoreCase);
        foreach (var (name, value) in variables) merged[name] = value;
        return merged;
    }

    /// <summary>Builds a byte-stream session for <c>serial:</c> and <c>net:</c> profiles; null otherwise.</summary>
    ByteStreamSession? ByteStream(SessionProfile profile, Action<string> output)
    {
        var current = settings.Current;
        if (StreamCommands.Target(profile.CommandLine, "serial:") is { } port)
            return ByteStreamSession.ForSerial(current.Shells.SerialPorts?.FirstOrDefault(s => s.Port.Equals(port, StringComparison.OrdinalIgnoreCase)) ?? new(port, 115200, 8, "none", "1", "none", "CR", false), port, output);
        if (StreamCommands.Target(profile.CommandLine, "net:") is { } id
            && current.Shells.NetworkConsoles?.FirstOrDefault(c => c.Id == id) is { } console)
            return ByteStreamSession.ForNetwork(console, output);
        return null;
    }

    /// <summary>Gives a tab its own PTY, or a hosted session a persistent helper keeps alive after restarts.</summary>
    (IShellSession Session, int ProcessId) StartShell(string id, Pty.PtyOptions options, Action<string> output, Action<int, int> exited)
    {
        var client = host.Current();
        if (client != null && client.Running.TryGetValue(id, out var kept) && kept.Alive)
        {
            var reattached = client.Attach(id, kept.Pid, options.Columns, options.Rows, output, code => exited(code, kept.Pid));
            page.Post(new ToPage.Attached(id));
            return (reattached, kept.Pid);
        }
        if (client != null)
        {
            HostedSession? hosted = null;
            hosted = client.Start(id, options, output, code => exited(code, hosted?.ProcessId ?? 0),
                error => page.Post(new ToPage.Error(id, error)));
            return (hosted, hosted.ProcessId);
        }
        var pty = Pty.PseudoTerminal.Start(options);
        var pid = pty.ProcessId;
        return (new TerminalSession(pty, output, code => exited(code, pid)), pid);
    }

    /// <summary>Stops the hosted-session helper and forgets each session it held.</summary>
    void ShutDownHost()
    {
        var hosted = terminals.Hosted();
        if (!host.ShutDown()) return;
        foreach (var id in hosted)
        {
            terminals.Forget(id);
            page.Post(new ToPage.Exit(id, -1));
        }
    }

    /// <summary>Reads a string object of environment overrides from a wire payload.</summary>
    static Dictionary<string, string>? Variables(JsonElement? env)
    {
        if (env is not { ValueKind: JsonValueKind.Object } value) return null;
        return value.EnumerateObject()
            .Where(v => SettingChecks.IsVariableName(v.Name) && v.Value.ValueKind == JsonValueKind.String)
            .ToDictionary(v => v.Name, v => v.Value.GetString()!, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>Sends session output to the page and raises it for output listeners.</summary>
    void Output(string id, string data)
    {
        page.Post(new ToPage.Output(id, data));
        terminals.Print(id, data);
    }

    /// <summary>Reports a shell that has exited on its own.</summary>
    void Exit(string id, int code, int pid)
    {
        terminals.Exited(id, pid);
        page.Post(new ToPage.Exit(id, code));
    }
}
