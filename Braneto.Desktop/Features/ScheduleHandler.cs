using System.Text.Json;
using Braneto.Desktop.Messaging;
using static Braneto.Desktop.Messaging.FromPage;
using static Braneto.Desktop.Messaging.ToPage;
using Braneto.Desktop.Security;
using Braneto.Desktop.Services;
using Braneto.Pty;
using Braneto.Shared;

namespace Braneto.Desktop.Features;

/// <summary>
/// Scheduled task runs: start one behind the task's tab, stop it, keep its output for the inbox. The page gets a tick every
/// fifteen seconds.
/// </summary>
internal sealed partial class ScheduleHandler(
    PageChannel page,
    ProfileCatalog profiles,
    ScheduleReports reports,
    ScheduleRunner runner,
    BackgroundHost host) : IMessageHandler, IStartable, IDisposable
{
    private readonly PageChannel _page = page;
    private readonly ProfileCatalog _profiles = profiles;
    private readonly ScheduleReports _reports = reports;
    private readonly ScheduleRunner _runner = runner;
    private readonly BackgroundHost _host = host;

    // The most of a run's output the ended message carries; the kept report holds it whole.
    private const int TailChars = 262_144;

    private Timer? _clock;

    private static readonly TimeSpan TickEvery = TimeSpan.FromSeconds(15);

    public void Register(MessageRouter router)
    {
        router.On<ScheduleRun>(message => _ = RunAsync(message));
        router.On<ScheduleStop>(message => _runner.Stop(message.RunId));

        router.On<ScheduleKeep>(message => Guarded(() => _reports.Save(message.RunId, message.Output)));
        router.On<ScheduleSaveFile>(SaveFile);

        router.On<ScheduleReportRead>(message => _page.Post(new ScheduleReport(message.RequestId, _reports.Read(message.RunId), ScheduleRunner.Columns)));

        router.On<ScheduleForget>(message =>
        {
            foreach (string id in message.RunIds ?? [])
            {
                Guarded(() => _reports.Forget([id]));
            }
        });
    }

    // Not at once: the first tick comes one interval after start.
    public void Start() => _clock = new Timer(_ => _page.Post(new ScheduleTick()), null, TickEvery, TickEvery);

    public void Dispose() => _clock?.Dispose();

    /// <summary>A file error is logged rather than thrown, so a failed save or delete leaves the run as it was.</summary>
    private static void Guarded(Action act)
    {
        try
        {
            act();
        }
        catch (Exception e) when (Storage.IsFileError(e))
        {
            Console.Error.WriteLine("braneto schedules: " + e.Message);
        }
    }

    // Runs off the message loop, so stopping one works the whole time. A run that cannot start, or a folder that has since
    // gone, ends with its error on the task's own tab.
    private async Task RunAsync(ScheduleRun message)
    {
        try
        {
            ScheduleResult result = await _runner.RunAsync(JobFor(message)).ConfigureAwait(false);
            Guarded(() => _reports.Save(message.RunId, result.Output));

            _page.Post(new ScheduleEnded(
                message.RunId,
                result.ExitCode,
                SecretRedactor.Redact(Tail(result.Output)),
                result.Stopped,
                null));
        }
        catch (Exception failure) when (failure is InvalidOperationException or IOException or System.ComponentModel.Win32Exception
                                            or NotSupportedException or UnauthorizedAccessException)
        {
            _page.Post(new ScheduleEnded(message.RunId, null, "", false, failure.Message));
        }
        finally
        {
            // The run's asking state goes with it, however it ended.
            if (message.Ask)
            {
                AskingRun.Forget(message.RunId);
            }
        }
    }

    // The end of the output the page is sent.
    private static string Tail(string output) => output.Length <= TailChars ? output : output[^TailChars..];

    private ScheduleJob JobFor(ScheduleRun m)
    {
        // The profile is looked up the moment the run starts: one the task names that has gone since fails rather than running
        // somewhere else.
        if (m.Profile is not null && !_profiles.Has(m.Profile))
        {
            throw new InvalidOperationException("Its shell or server isn't on this PC any more.");
        }

        SessionProfile profile = _profiles.Find(m.Profile);

        if (!OneShot.Supports(profile))
        {
            throw new InvalidOperationException($"{profile.Name} can't run a schedule out of sight. Pick another shell, or a new terminal.");
        }

        // The same launch environment a session opens with; a run that asks adds the local assistant's pipe.
        IReadOnlyDictionary<string, string> environment = SessionLaunch.EnvironmentFor(profile, AppVersion.Current);
        TimeSpan limit = TimeSpan.FromSeconds(m.LimitSeconds);
        (string command, IReadOnlyDictionary<string, string> asking) = m.Ask ? Asking(m, profile, environment, limit) : (m.Command, environment);

        if (profile.Source == "ssh")
        {
            // The remote host names its own folder: the options carry no local start directory.
            var ssh = new PtyOptions(OneShot.CommandLine(profile, command, m.Cwd), ScheduleRunner.Columns, ScheduleRunner.Rows, null, asking);
            return new ScheduleJob(m.RunId, ssh, limit);
        }

        string? wsl = profile.Source == "wsl" && profile.WorkingDirectory is null ? WslFolders.LinuxFolder(m.Cwd) : null;
        string? start = profile.WorkingDirectory ?? (wsl is null ? m.Cwd : null);
        (string? folder, bool gone) = AppPaths.StartFolder(start);

        if (gone)
        {
            throw new IOException($"The folder {start} is gone.");
        }

        SessionProfile launched = wsl is null ? profile : profile with
        {
            CommandLine = WslFolders.StartingIn(profile.CommandLine, wsl),
        };

        return new ScheduleJob(m.RunId, new PtyOptions(OneShot.CommandLine(launched, command, null), ScheduleRunner.Columns, ScheduleRunner.Rows, folder, asking), limit);
    }

    // A run that asks reaches the local assistant's pipe, and its tool timeout is the task's whole limit. Only a local shell can
    // reach the pipe: anywhere else the run is told not to prompt at all.
    private (string Command, IReadOnlyDictionary<string, string> Environment) Asking(
        ScheduleRun m, SessionProfile profile, IReadOnlyDictionary<string, string> environment, TimeSpan limit)
    {
        if (profile.Source != "local")
        {
            return (m.Command + " --permission-prompts none", environment);
        }

        string pipe = AgentHooks.PipeFor(_host.PipeName);
        var widened = new Dictionary<string, string>(environment, StringComparer.OrdinalIgnoreCase)
        {
            ["MCP_TOOL_TIMEOUT"] = ((long)limit.TotalMilliseconds).ToString(System.Globalization.CultureInfo.InvariantCulture),
        };

        string tools = AskingRun.Prepare(m.RunId, profile.Shell, pipe);
        return (m.Command + tools, widened);
    }
}
