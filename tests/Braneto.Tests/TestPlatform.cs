using System.IO.Pipes;
using System.Runtime.CompilerServices;
using System.Text.Json;
using Braneto.Desktop;
using Braneto.Desktop.Features;
using Braneto.Desktop.Messaging;
using Braneto.Desktop.Platform;
using Braneto.Desktop.Services;
using Braneto.Shared;
using Microsoft.Extensions.DependencyInjection;

namespace Braneto.Tests;

/// <summary>The platform a test runs the desktop on: what the host posts is kept, and a file dialog answers what the test set.</summary>
internal sealed class TestPlatform : IPageSink, IAppWindow, IFileDialogs, IDesktopShell, INotifier, ISystemProcesses, ISignInStart,
    ISystemTheme, ICredentialStore, IFontCatalog, IAudioOutputs, IUpdateInstaller, IDisposable
{
    private static readonly string DataFolder = Path.Combine(Path.GetTempPath(), "braneto-tests-" + Environment.ProcessId);

    /// <summary>Claude's per-user folder (CLAUDE_CONFIG_DIR) and Codex's (CODEX_HOME) for this test process.</summary>
    public static string ClaudeFolder { get; } = Path.Combine(DataFolder, "claude");
    public static string CodexFolder { get; } = Path.Combine(DataFolder, "codex");

    [ModuleInitializer]
    internal static void UseOwnDataFolder()
    {
        Environment.SetEnvironmentVariable("BRANETO_DATA_DIR", DataFolder);
        Environment.SetEnvironmentVariable("BRANETO_HOST_PIPE", "braneto-host-tests-" + Environment.ProcessId);
        Environment.SetEnvironmentVariable("CLAUDE_CONFIG_DIR", ClaudeFolder);
        Environment.SetEnvironmentVariable("CODEX_HOME", CodexFolder);
        // The shells the tests start read their startup files from a home of their own, as the SSH host's sessions do:
        // what the account's own files run (and the locks they take) stays out; its ssh settings, where .ci/sshd names its host, stay in.
        var home = Directory.CreateDirectory(Path.Combine(DataFolder, "home")).FullName;
        var ssh = Path.Combine(home, ".ssh");
        if (new FileInfo(ssh).LinkTarget is null) Directory.CreateSymbolicLink(ssh, Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".ssh"));
        Environment.SetEnvironmentVariable("HOME", home);
        // One process holds many desktops at once and its tests wait by blocking; threads ready beforehand answer a hook
        // within the 3 s it gives the pipe, where a pool that grows a thread at a time would not.
        ThreadPool.SetMinThreads(64, 64);
    }

    private readonly List<JsonElement> _posted = [];
    private readonly Dictionary<string, string> _secrets = [];
    private ServiceProvider? _provider;

    /// <summary>The composition's own pipe; null is the process's, as in the programs.</summary>
    public string? Pipe { get; init; }

    /// <summary>What the next file dialog answers; null is a cancel.</summary>
    public string? Picked { get; set; }
    public int DialogsAsked { get; private set; }

    /// <summary>Where the vault (workspaces, history, sync) lives instead of the process's data folder, when set.</summary>
    public string? VaultFolder { get; init; }

    /// <summary>Where settings are kept instead of the shared data folder, when set; compositions given the same store share them.</summary>
    public ISettingsStore? Settings { get; init; }

    /// <summary>The started desktop's services, for what reaches them other than through the page.</summary>
    public IServiceProvider Services { get; private set; } = null!;

    /// <summary>How many messages the host has posted so far, for waiting on the next one of a type.</summary>
    public int Posted { get { lock (_posted) return _posted.Count; } }

    public void Send(string json) { lock (_posted) _posted.Add(JsonDocument.Parse(json).RootElement.Clone()); }

    /// <summary>Waits for the first message of that type the host posts after <paramref name="after"/> others.</summary>
    public JsonElement WaitFor(string type, Func<JsonElement, bool>? where = null, int after = 0)
    {
        var deadline = DateTime.UtcNow.AddSeconds(20);
        while (true)
        {
            lock (_posted)
            {
                var found = _posted.Skip(after).Where(m => m.GetProperty("type").GetString() == type && (where?.Invoke(m) ?? true)).ToList();
                if (found.Count > 0) return found[0];
            }
            if (DateTime.UtcNow > deadline) throw new TimeoutException($"The host never posted {type}.");
            Thread.Sleep(20);
        }
    }

    /// <summary>Every message of that type the host has posted so far.</summary>
    public IReadOnlyList<JsonElement> All(string type)
    {
        lock (_posted) return _posted.Where(m => m.GetProperty("type").GetString() == type).ToList();
    }

    public string StartFolder => Path.GetTempPath();
    public void BringToFront() { }
    public void Act(FromPage.Window action) { }
    public void CloseNow() { }
    public void Quit() { }
    public void ShowBadge(int count) { }
    public void PageReady() { }
    public Task<string> CapturePageAsync() => Task.FromResult("");
    public void ShowDragPicture(FromPage.DragPicture picture) { }

    private Task<string?> Pick() { DialogsAsked++; return Task.FromResult(Picked); }
    public Task<string?> PickFolderAsync(string title, string initial, string? over = null) => Pick();
    public Task<string?> PickLayoutToSaveAsync(string fileName) => Pick();
    public Task<string?> PickLayoutToOpenAsync() => Pick();
    public Task<string?> PickZipToSaveAsync(string fileName) => Pick();
    public Task<string?> PickTextToSaveAsync(string fileName, string folder) => Pick();
    public Task<string?> PickTextToOpenAsync() => Pick();
    public Task<IReadOnlyList<string>> PickFilesAsync(string title) => Task.FromResult<IReadOnlyList<string>>(Picked is null ? [] : [Picked]);

    public void OpenFolder(string folder) { }
    public void RevealFile(string file) { }
    public void OpenFile(string file) { }
    public void Trash(string path) { if (Directory.Exists(path)) Directory.Delete(path, true); else File.Delete(path); }
    public string DownloadsFolder => Path.GetTempPath();
    /// <summary>The addresses the desktop was asked to open.</summary>
    public System.Collections.Concurrent.ConcurrentQueue<Uri> Opened { get; } = new();
    public void OpenUrl(Uri url) => Opened.Enqueue(url);

    public event Action<string>? Clicked;
    public void Notify(string terminal, string title, string body) { }
    public void Withdraw(string terminal) { }

    public IReadOnlyDictionary<string, int[]> TerminalPorts(IReadOnlyDictionary<string, int> sessionPids) => new Dictionary<string, int[]>();
    public bool IsBrowserEngine(ProcessEntry process) => false;
    public void Set(bool wanted, string hostExe) { }
    public bool PrefersLight => false;

    public string Name => "test";
    public bool IsAvailable => true;
    public void Save(string target, string user, string secret, string comment) => _secrets[target] = secret;
    public bool Exists(string target) => _secrets.ContainsKey(target);
    public void Delete(string target) => _secrets.Remove(target);
    public string Read(string target) => _secrets[target];

    public InstalledFonts Read() => new([], [], []);
    /// <summary>The sound outputs this platform finds, and what it was asked to play.</summary>
    public List<ToPage.AudioOutput> Outputs { get; } = [];
    public System.Collections.Concurrent.ConcurrentQueue<(string File, double Volume, string Device)> Played { get; } = new();
    public Task<IReadOnlyList<ToPage.AudioOutput>> ListAsync() => Task.FromResult<IReadOnlyList<ToPage.AudioOutput>>(Outputs.ToList());
    public void Play(string file, double volume, string device) => Played.Enqueue((file, volume, device));

    public bool EndsKeptShells => false;
    public Task<UpdateInstallResult> InstallAsync(string file, CancellationToken cancel) => Task.FromResult(UpdateInstallResult.Failed("not here"));

    /// <summary>The desktop's services as the programs compose them, on this platform, started.</summary>
    public PageHost Start()
    {
        var services = new ServiceCollection()
            .AddBraneto()
            .AddSingleton(services => new BackgroundHost(services.GetRequiredService<ISettingsStore>(), Pipe))
            .AddPlatform(this)
            .AddSingleton<ICredentialStore>(this)
            .AddSingleton<IFontCatalog>(this)
            .AddSingleton<IAudioOutputs>(this)
            .AddSingleton<IUpdateInstaller>(this);
        if (VaultFolder is { } folder) services.AddSingleton(_ => Vault.Open(folder));
        if (Settings is { } settings) services.AddSingleton(settings);
        var provider = _provider = services.BuildServiceProvider();
        Services = provider;
        var host = provider.GetRequiredService<PageHost>();
        host.Start();
        return host;
    }

    /// <summary>Stops the composition's services: its terminals and its pipe.</summary>
    public void Dispose() => _provider?.Dispose();

    /// <summary>A message from the page, as JSON.</summary>
    public static JsonElement Message(object message) => JsonSerializer.SerializeToElement(message);
}

/// <summary>Settings kept in memory, from the defaults: what a test saves reaches no other test.</summary>
internal sealed class MemorySettings : ISettingsStore
{
    public event Action<SettingsSaved>? Saved;
    public AppSettings Current { get; private set; } = new AppSettings().Normalize();

    public void Save(AppSettings settings)
    {
        var previous = Current;
        Current = settings;
        Saved?.Invoke(new SettingsSaved(previous, settings));
    }
}
