using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO.Pipes;
using System.Text.Json;
using System.Text.Json.Nodes;
using Braneto.Desktop.Security;
using Braneto.Desktop.Services;
using Braneto.Pty;
using Braneto.Shared;

namespace Braneto.Desktop;

/// <summary>The off-by-default cross-PC history. This device seals its own list (<see cref="CommandHistory.OwnEntries"/>) into a small file of its
/// own, inside the folder the user named (OneDrive or a synced share), and imports the other devices' files. Each machine writes only its own file,
/// so two PCs syncing at once can't clobber each other, and reads converge both ways. The key is generated when sync turns on. It reaches the other
/// machines only when the user carries its code over, so the bytes stay encrypted even though the folder lives in the cloud: a device without the
/// key can't read the files. On this PC the key is only ever kept sealed under the vault key.</summary>
internal sealed class HistorySync(Vault vault, CommandHistory history)
{
    // The check file carries this text, sealed under the key: it's the proof a key belongs to a synced folder (see Join, KeyFits).
    private const string CheckText = "braneto-sync-1";
    private const string Alphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567";
    public const string FolderName = "Braneto sync";
    private const string DeviceExtension = ".tsh";
    private const string CheckFile = "key.check";
    // A 256-bit key shows as 52 letters and digits.
    private const int KeyBytes = 32;
    private const int BitsPerByte = 8, BitsPerLetter = 5, LetterMask = (1 << BitsPerLetter) - 1;
    private const int CodeLength = (KeyBytes * BitsPerByte + BitsPerLetter - 1) / BitsPerLetter;
    private const int CodeGroup = 4;

    private readonly Lock _gate = new();
    // Which version of each device's file we've already read: a watcher event a second late doesn't mean new content.
    private readonly Dictionary<string, DateTime> _read = [];
    private int _writtenVersion = -1;
    private string? _error;
    private long _lastSync;

    private string ConfigPath => vault.PathOf("sync.json");
    // The name shown next to each device in Settings means something only to the person at its keyboard: ask Windows what the PC is called.
    // BRANETO_DEVICE_NAME overrides it, which is what a demo wants for telling two accounts apart.
    private static string DeviceName =>
        Environment.GetEnvironmentVariable("BRANETO_DEVICE_NAME") is { Length: > 0 } named ? named : Environment.MachineName;

    /// <summary>The user-facing form of the key: base32 (RFC 4648 letters and digits), 5 bits a letter, 4 letters per group.</summary>
    public static string ToCode(byte[] key)
    {
        var bits = new System.Text.StringBuilder();
        var buffer = 0; var count = 0;
        foreach (var b in key) { buffer = (buffer << BitsPerByte) | b; count += BitsPerByte; for (; count >= BitsPerLetter; count -= BitsPerLetter) bits.Append(Alphabet[(buffer >> (count - BitsPerLetter)) & LetterMask]); }
        if (count > 0) bits.Append(Alphabet[(buffer << (BitsPerLetter - count)) & LetterMask]);
        return string.Join('-', bits.ToString().Chunk(CodeGroup).Select(g => new string(g)));
    }

    public static byte[]? FromCode(string code)
    {
        var text = new string(code.ToUpperInvariant().Where(c => !char.IsWhiteSpace(c) && c != '-').ToArray());
        if (text.Length != CodeLength) return null;
        var bytes = new List<byte>();
        var buffer = 0; var count = 0;
        foreach (var c in text)
        {
            var value = Alphabet.IndexOf(c);
            if (value < 0) return null;
            buffer = (buffer << BitsPerLetter) | value;
            count += BitsPerLetter;
            if (count >= BitsPerByte) { bytes.Add((byte)((buffer >> (count - BitsPerByte)) & 0xFF)); count -= BitsPerByte; }
        }
        return bytes.Count == KeyBytes ? [.. bytes] : null;
    }

    /// <summary>Writes a device's file, sealed as a whole under the shared key: its id, its display name (so the other PCs can say where each
    /// entry came from), when it was written, and its entries.</summary>
    public static void WriteOwn(string syncDir, byte[] key, string deviceId, string name, IEnumerable<JsonObject> entries)
    {
        var file = new JsonObject { [Fields.Device] = deviceId, [Fields.Name] = name, [Fields.Updated] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), [Fields.Entries] = new JsonArray(entries.Select(e => (JsonNode?)e.DeepClone()).ToArray()) };
        Directory.CreateDirectory(syncDir);
        AppPaths.WriteAtomically(Path.Combine(syncDir, deviceId + DeviceExtension), Sealed.Seal(key, file.ToJsonString()));
    }

    // A file this key can't open (another key, a truncated write a cloud client left behind) means nothing here, not an error worth a popup.
    /// <summary>A device's file under the shared key, or null (another key, a truncated write a cloud client left behind: nothing readable here).</summary>
    public static DeviceHistory? ReadDevice(string file, byte[] key)
    {
        try
        {
            if (JsonNode.Parse(Sealed.OpenText(key, File.ReadAllBytes(file))) is not JsonObject json) return null;
            return new DeviceHistory(
                JsonRead.AsText(json[Fields.Name]) ?? "Another PC",
                JsonRead.AsLong(json[Fields.Updated]) ?? 0,
                [.. (json[Fields.Entries] as JsonArray)?.OfType<JsonObject>() ?? []]);
        }
        catch (Exception e) when (e is System.Security.Cryptography.CryptographicException or JsonException or InvalidOperationException or FormatException) { return null; }
    }

    /// <summary>Whether a folder's own proof file opens under this key, the one telling a code that no longer fits a synced folder.</summary>
    public static bool KeyFits(string syncDir, byte[] key)
    {
        var check = Path.Combine(syncDir, CheckFile);
        try { return File.Exists(check) && Sealed.OpenText(key, File.ReadAllBytes(check)) == CheckText; }
        catch (System.Security.Cryptography.CryptographicException) { return false; }
    }

    private static void WriteCheck(string syncDir, byte[] key)
    {
        Directory.CreateDirectory(syncDir);
        AppPaths.WriteAtomically(Path.Combine(syncDir, CheckFile), Sealed.Seal(key, CheckText));
    }

    private static string SyncDir(string folder) => Path.Combine(folder, FolderName);

    private Config? LoadConfig()
    {
        try { return File.Exists(ConfigPath) ? JsonSerializer.Deserialize<Config>(File.ReadAllText(ConfigPath)) : null; }
        catch (Exception e) when (e is IOException or JsonException) { return null; }
    }

    private byte[] VaultKey => vault.Key ?? throw new IOException("History is locked.");
    private byte[] KeyOf(Config config) => Sealed.Open(VaultKey, Convert.FromBase64String(config.SealedKey));

    private void SaveConfig(string folder, string deviceId, byte[] key)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath)!);
        File.WriteAllText(ConfigPath, JsonSerializer.Serialize(new Config(folder, deviceId, Convert.ToBase64String(Sealed.Seal(VaultKey, key)))));
        _read.Clear(); _writtenVersion = -1; _error = null;
    }

    /// <summary>Forgets what was read and written for the old folder (the watch just retargeted), and the status that no longer applies.</summary>
    public void Reset() { lock (_gate) { _read.Clear(); _writtenVersion = -1; _error = null; _lastSync = 0; } }

    /// <summary>Turns sync on for a folder on this PC, creating a synced history no other PC knows yet. A new key's proof file goes into the folder
    /// and the key itself is kept sealed under this PC's vault key. The other PCs join when the user carries the code over.</summary>
    public string TurnOn(string folder)
    {
        lock (_gate)
        {
            if (!Directory.Exists(folder)) throw new IOException("That folder doesn't exist.");
            if (File.Exists(Path.Combine(SyncDir(folder), CheckFile)))
                throw new IOException("This folder already has synced history. Join it with its sync code instead.");
            var key = System.Security.Cryptography.RandomNumberGenerator.GetBytes(KeyBytes);
            WriteCheck(SyncDir(folder), key);
            SaveConfig(folder, LoadConfig()?.DeviceId ?? Guid.NewGuid().ToString("N"), key);
            return ToCode(key);
        }
    }

    // A person's error, not a harness failure: a mistyped code or a code from another app must read as that, not lock the user out.
    /// <summary>Joins a synced history that belongs to another PC. It decodes the code, proves it's the folder's key (an unrelated key stays out),
    /// and seals it under this PC's own vault key.</summary>
    public void Join(string folder, string code)
    {
        lock (_gate)
        {
            var key = FromCode(code) ?? throw new IOException("That isn't a sync code (52 letters and digits).");
            if (!File.Exists(Path.Combine(SyncDir(folder), CheckFile)))
                throw new IOException("There's no synced history in that folder (no \"" + FolderName + "\" in it yet).");
            if (!KeyFits(SyncDir(folder), key)) throw new IOException("That code doesn't fit this folder. It may have been replaced by a new one.");
            SaveConfig(folder, LoadConfig()?.DeviceId ?? Guid.NewGuid().ToString("N"), key);
        }
    }

    public string? Code()
    { lock (_gate) { var config = LoadConfig(); return config is null ? null : ToCode(KeyOf(config)); } }

    /// <summary>A new key for the shared history, for a sync code left somewhere it shouldn't be. First everything in the folder is synced, so what
    /// was synced stays imported. Then a new key is made, and its check and this PC's own file are sealed again under it. Then the other devices'
    /// files go (they had the old key). The old code stops opening the folder here and on anything that takes the new one.</summary>
    public string Rotate()
    {
        lock (_gate)
        {
            var config = LoadConfig() ?? throw new IOException("Sync isn't on.");
            var dir = SyncDir(config.Folder);
            SyncNow();
            if (_error is not null || vault.IsLocked) throw new IOException(_error ?? "History is locked.");
            var key = System.Security.Cryptography.RandomNumberGenerator.GetBytes(KeyBytes);
            // Ourselves first and the others' out after: a run cut between the two leaves the old PCs' history somewhere, not nowhere.
            WriteCheck(dir, key);
            WriteOwn(dir, key, config.DeviceId, DeviceName, history.OwnEntries());
            foreach (var file in Directory.EnumerateFiles(dir, "*" + DeviceExtension))
                if (Path.GetFileNameWithoutExtension(file) != config.DeviceId) File.Delete(file);
            SaveConfig(config.Folder, config.DeviceId, key);
            return ToCode(key);
        }
    }

    /// <summary>Turns sync off: this PC's history is its own again, and the key is gone from here. The other devices' files stay in the folder.</summary>
    public void TurnOff() { lock (_gate) { File.Delete(ConfigPath); _read.Clear(); _error = null; } }

    /// <summary>One round, under a lock. It writes this device's own file when something changed, then imports the other devices' files that
    /// changed since the last round. It returns how many commands were new here. Any error (folder gone, drive unplugged) is kept for the status
    /// line instead.</summary>
    public int SyncNow()
    {
        lock (_gate)
        {
            var config = LoadConfig();
            if (config is null || vault.IsLocked) return 0;
            try
            {
                var syncDir = SyncDir(config.Folder);
                var key = KeyOf(config);
                // A folder that's gone is an error, not a proof the code changed: only a readable folder carrying someone else's check settles that.
                if (!KeyFits(syncDir, key))
                {
                    _error = Directory.Exists(config.Folder)
                        ? "The sync code was replaced on another PC. Enter the new code to keep syncing."
                        : "The sync folder isn't there (is the drive connected?).";
                    return 0;
                }
                WriteOwnIfNew(syncDir, key, config.DeviceId);
                var imported = ImportOthers(syncDir, key, config.DeviceId);
                _error = null;
                _lastSync = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                return imported;
            }
            catch (Exception e) when (Storage.IsFileError(e) || e is System.Security.Cryptography.CryptographicException)
            {
                _error = e.Message;
                return 0;
            }
        }
    }

    // Only when the list changed since the last write or the file isn't there any more: a pane that syncs every few seconds mustn't rewrite
    // an unchanged file forever.
    private void WriteOwnIfNew(string dir, byte[] key, string deviceId)
    {
        if (_writtenVersion != history.OwnVersion || !File.Exists(Path.Combine(dir, deviceId + DeviceExtension)))
        {
            var version = history.OwnVersion;
            WriteOwn(dir, key, deviceId, DeviceName, history.OwnEntries());
            _writtenVersion = version;
        }
    }

    private int ImportOthers(string dir, byte[] key, string deviceId)
    {
        var imported = 0;
        foreach (var file in Directory.EnumerateFiles(dir, "*" + DeviceExtension))
        {
            var device = Path.GetFileNameWithoutExtension(file);
            var written = File.GetLastWriteTimeUtc(file);
            if (device == deviceId || (_read.TryGetValue(device, out var seen) && seen == written)) continue;
            if (ReadDevice(file, key) is { } theirs) imported += history.Import(theirs.Entries, theirs.Name);
            _read[device] = written;
        }
        return imported;
    }

    public SyncStatus Status()
    {
        lock (_gate)
        {
            var config = LoadConfig();
            if (config is null) return new SyncStatus(false, null, null, 0, []);
            var devices = new List<SyncDevice>();
            try
            {
                var key = KeyOf(config);
                var dir = SyncDir(config.Folder);
                if (Directory.Exists(dir))
                    foreach (var file in Directory.EnumerateFiles(dir, "*" + DeviceExtension))
                    {
                        var id = Path.GetFileNameWithoutExtension(file);
                        if (ReadDevice(file, key) is { } device) devices.Add(new SyncDevice(id, device.Name, device.Updated, device.Entries.Count, id == config.DeviceId));
                    }
            }
            catch (Exception e) when (Storage.IsFileError(e) || e is System.Security.Cryptography.CryptographicException)
            { if (_error is null) _error = e.Message; }
            return new SyncStatus(true, config.Folder, _error, _lastSync, [.. devices.OrderByDescending(d => d.Self).ThenBy(d => d.Name)]);
        }
    }

    private sealed record Config(string Folder, string DeviceId, string SealedKey);

    // One device's file: who it's from, when it last synced, and its history entries.
    private static class Fields
    {
        public const string Device = "device";
        public const string Name = "name";
        public const string Updated = "updated";
        public const string Entries = "entries";
    }
}

/// <summary>The GUI's link to the Braneto host (<c>braneto-host</c>, the small process that owns every terminal it starts,
/// including the sessions Kept before the app ended, and serves each open window back through a named pipe: see <see cref="HostProtocol"/>).
/// One connection per window, with writes under a lock.</summary>
internal sealed class HostClient : IDisposable
{
    private const string HostFolder = "host";
    private const string HostExeName = "braneto-host";
    private const int ConnectAttempts = 3;
    private const int FirstConnectMs = 300;
    private const int StartingConnectMs = 5000;

    private static readonly TimeSpan HelloWait = TimeSpan.FromSeconds(3);
    private static readonly TimeSpan RetryDelay = TimeSpan.FromMilliseconds(200);
    // How long a window waits out a host that's being started right now (or is a few hundred milliseconds from being ready).
    internal static readonly TimeSpan StartWait = TimeSpan.FromSeconds(5);

    public static string HostExe => Path.Combine(AppContext.BaseDirectory, HostFolder, AppPaths.Exe(HostExeName));

    private readonly NamedPipeClientStream _pipe;
    private readonly Lock _writeGate = new();
    private readonly ConcurrentDictionary<string, HostedSession> _sessions = new();
    private readonly TaskCompletionSource<HostEvent.Hello> _hello = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private volatile bool _closed;

    /// <summary>What was still running when this window connected (host session id → pid + alive).</summary>
    public IReadOnlyDictionary<string, (int Pid, bool Alive)> Running { get; private set; } = new Dictionary<string, (int, bool)>();

    private HostClient(NamedPipeClientStream pipe)
    {
        _pipe = pipe;
        new Thread(ReadLoop) { IsBackground = true, Name = "host-client" }.Start();
    }

    public bool IsConnected => !_closed;

    /// <summary>Connects to the host, starting it if it isn't running. Null when it can't start or doesn't answer: the caller falls back to its own
    /// shell, because a terminal that works without the host beats one that doesn't.</summary>
    public static HostClient? Connect()
    {
        for (var attempt = 0; attempt < ConnectAttempts; attempt++)
        {
            var pipe = new NamedPipeClientStream(".", HostProtocol.PipeName, PipeDirection.InOut, PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
            try
            {
                pipe.Connect(attempt == 0 ? FirstConnectMs : StartingConnectMs);
                var client = new HostClient(pipe);
                lock (client._writeGate) HostProtocol.Write(pipe, new HostRequest.Hello(HostProtocol.Version));
                // A host that takes longer than this to answer isn't the host (or is wedged): the caller's own shell is the right answer, not an error.
                HostEvent.Hello? hello;
                try { hello = client._hello.Task.Wait(HelloWait) ? client._hello.Task.Result : null; }
                catch (AggregateException) { client.Dispose(); Thread.Sleep(RetryDelay); continue; }
                if (hello?.V != HostProtocol.Version) { client.Dispose(); return null; }
                client.Running = hello.Sessions.ToDictionary(s => s.Id, s => (s.Pid, s.Alive));
                // How long connecting took: when a session start is slow, this shows whether the wait was the host or the shell behind it.
                StartupLog.Mark("host connected (try " + (attempt + 1) + ")");
                return client;
            }
            catch (Exception e) when (e is TimeoutException or IOException or UnauthorizedAccessException)
            {
                // Not there: start it, once, and connect again. Our bundle only: Process.Start resolves a bare name through the working directory.
                pipe.Dispose();
                if (attempt == 0 && File.Exists(HostExe))
                {
                    StartupLog.Mark("no host running: starting one");
                    Process.Start(new ProcessStartInfo(HostExe) { UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = Path.GetDirectoryName(HostExe) });
                }
                else return null;
            }
        }
        return null;
    }

    /// <summary>True when a host is running and still owns a live session, or doesn't answer in time: whether the user has Kept something.</summary>
    public static bool HasKeptShells() => AskHost(stopIfIdle: false);

    /// <summary>Stops a host that's running but owns no live session. False, and the host keeps running, when it still owns one or doesn't
    /// answer; true when none is running or it was told to stop.</summary>
    public static bool StopIdleHost() => !AskHost(stopIfIdle: true);

    // Shared between the two questions: connect to the host's pipe, say hello, read the session list. With stopIfIdle a host with no live
    // session is told to shut down. No host at all means false; a host that doesn't answer counts as running.
    private static bool AskHost(bool stopIfIdle)
    {
        var pipe = new NamedPipeClientStream(".", HostProtocol.PipeName, PipeDirection.InOut, PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
        try { pipe.Connect(FirstConnectMs); }
        catch (Exception e) when (e is TimeoutException or IOException or UnauthorizedAccessException) { pipe.Dispose(); return false; }
        var client = new HostClient(pipe);
        try
        {
            lock (client._writeGate) HostProtocol.Write(pipe, new HostRequest.Hello(HostProtocol.Version));
            var running = !client._hello.Task.Wait(HelloWait) || client._hello.Task.Result.Sessions.Any(s => s.Alive);
            if (stopIfIdle && !running) client.Shutdown();
            return running;
        }
        catch (Exception e) when (e is IOException or AggregateException or ObjectDisposedException) { return true; } // no answer: assume the sessions are there (closing must never silently kill them)
        finally { client?.Dispose(); }
    }

    public HostedSession Start(string id, PtyOptions options, Action<string> onOutput, Action<int> onExit, Action<string> onFailed)
    {
        var session = new HostedSession(this, id, onOutput, onExit, onFailed);
        _sessions[id] = session;
        Send(new HostRequest.Start(id, options.CommandLine, options.Columns, options.Rows, options.WorkingDirectory, options.Environment));
        session.WaitStarted();
        return session;
    }

    /// <summary>A Kept session's window coming back: the host replays what it held and sends the live bytes after it; sizing follows the window.</summary>
    public HostedSession Attach(string id, int pid, int cols, int rows, Action<string> onOutput, Action<int> onExit)
    {
        // ProcessId is known already (it came from Hello's list), unlike a Start's, which is waited on.
        var session = new HostedSession(this, id, onOutput, onExit, _ => { }) { ProcessId = pid };
        _sessions[id] = session;
        Send(new HostRequest.Attach(id));
        Send(new HostRequest.Resize(id, cols, rows));
        return session;
    }

    public void Send(HostRequest message)
    {
        if (_closed) return;
        try { lock (_writeGate) HostProtocol.Write(_pipe, message); }
        catch (Exception e) when (e is IOException or ObjectDisposedException) { _closed = true; }
    }

    /// <summary>Closes every session and stops the host (the close dialog's "Close everything": running work ends, intended).</summary>
    public void Shutdown() => Send(new HostRequest.Shutdown());

    internal void Forget(string id) => _sessions.TryRemove(id, out _);

    private void ReadLoop()
    {
        try
        {
            while (HostProtocol.ReadEvent(_pipe) is { } message)
            {
                if (message is HostEvent.Hello hello) { _hello.TrySetResult(hello); continue; }
                if (message is HostEvent.Started started) { SessionOf(started.Id)?.Started(started.Pid); continue; }
                if (message is HostEvent.Failed failed) { SessionOf(failed.Id)?.Failed(failed.Message); continue; }
                if (message is HostEvent.Output output) { SessionOf(output.Id)?.Output(output.Data); continue; }
                if (message is HostEvent.Replay replay) { SessionOf(replay.Id)?.Output(replay.Data); continue; }
                if (message is HostEvent.Exited exited) SessionOf(exited.Id)?.Exit(exited.Code);
            }
        }
        catch (Exception e) when (e is IOException or ObjectDisposedException or System.Text.Json.JsonException) { }
        _closed = true;
        _hello.TrySetCanceled();
    }

    private HostedSession? SessionOf(string id) => _sessions.TryGetValue(id, out var session) ? session : null;

    public void Dispose()
    {
        _closed = true;
        _pipe.Dispose();
    }
}
