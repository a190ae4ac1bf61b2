using System.Collections.Concurrent;
using System.IO.Pipes;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Text.Json.Nodes;
using Braneto.Desktop.Messaging;
using static Braneto.Desktop.Messaging.FromPage;
using static Braneto.Desktop.Messaging.ToPage;
using Braneto.Desktop.Phone;
using Braneto.Desktop.Services;
using Braneto.Shared;

namespace Braneto.Desktop.Features;

/// <summary>
/// Every computer this one watches, and the terminals behind each of those.
/// </summary>
/// <remarks>
/// Each saved computer keeps one connection for its state; each open tab on
/// one of its terminals gets a connection of its own.
/// </remarks>
internal sealed partial class RemotePcsHandler : IMessageHandler, IStartable, IDisposable
{
    private readonly PageChannel _page;
    private readonly RemotePcStore _store;
    private readonly Phone.PhoneStore _phones;
    private readonly RemotePcFiles _files;

    /// <summary>Typed keystrokes, per message.</summary>
    private const int MaxInput = 4000;

    /// <summary>How long a lost computer waits before it is tried again.</summary>
    private static readonly TimeSpan RetryAfter = TimeSpan.FromSeconds(10);

    /// <summary>How long a question waits for its answer.</summary>
    private static readonly TimeSpan AskFor = TimeSpan.FromSeconds(15);

    /// <summary>The computers connected at the moment, by id.</summary>
    private readonly ConcurrentDictionary<string, Live> _live = new();

    /// <summary>What each open card is rendering, by tab.</summary>
    private readonly ConcurrentDictionary<string, Watch> _watches = new();

    /// <summary>Stops every connection and the reading that feeds it.</summary>
    private readonly CancellationTokenSource _stop = new();
    private int _disposed;

    public RemotePcsHandler(PageChannel page, RemotePcStore store, Phone.PhoneStore phones, RemotePcFiles files)
    {
        _page = page;
        _store = store;
        _phones = phones;
        _files = files;
    }

    public void Register(MessageRouter router)
    {
        router.On<PcList>(_ => Post());
        router.On<PcAdd>(AddAsync);
        router.On<PcRemove>(m => Remove(m.Id));
        router.On<PcWatch>(WatchAsync);
        router.On<PcUnwatch>(m => Unwatch(m.Tab));
        router.On<PcInput>(InputAsync);
        router.On<PcManage>(ManageAsync);
        router.On<FromPage.PcPrompts>(PromptsAsync);
        router.On<PcRefresh>(m => SendTo(m.Tab, new JsonObject { ["op"] = "refresh" }));
        router.On<PcSize>(m => SendTo(m.Tab, new JsonObject { ["op"] = "size", ["cols"] = m.Cols, ["rows"] = m.Rows }));
    }

    /// <summary>
    /// Starts keeping every saved computer’s state current.
    /// </summary>
    public void Start()
    {
        foreach (var pc in _store.List())
            Keep(pc);
    }

    /// <summary>
    /// Sends the list, each entry with how that computer is doing <i>right now</i>.
    /// </summary>
    private void Post() => _page.Post(new Messaging.ToPage.Pcs(
        _store.List().Select(pc => _live.TryGetValue(pc.Id, out var live)
            ? new PcView(pc.Id, pc.Name, pc.Address, live.Online, live.Error, live.State)
            : new PcView(pc.Id, pc.Name, pc.Address, false, null, null)).ToList()));

    private async Task AddAsync(PcAdd m)
    {
        var address = PcConnection.AddressOf(m.Address);
        if (address is null)
        {
            _page.Post(new PcAdded(m.RequestId, "That isn’t an address: type the other computer’s, like 192.168.0.20 or desktop.local."));
            return;
        }

        try
        {
            var pc = await PcConnection.PairAsync(
                address, m.Code, Environment.MachineName + " (Braneto)", MyAuthority(), _stop.Token).ConfigureAwait(false);
            // Any connection kept for an earlier pairing with the same
            // address stops before the new one starts.
            foreach (var old in _store.List().Where(p =>
                string.Equals(p.Address, address, StringComparison.OrdinalIgnoreCase)))
                Stop(old.Id);
            _store.Add(pc);
            Keep(pc);
            _page.Post(new PcAdded(m.RequestId, null));
            Post();
        }
        catch (Exception ex) when (ex is InvalidOperationException or HttpRequestException)
        {
            _page.Post(new PcAdded(m.RequestId, ex.Message));
        }
    }

    /// <summary>
    /// This machine’s identity, for proving itself to the computer being paired
    /// with. <c>null</c> when there isn’t one.
    /// </summary>
    private string? MyAuthority()
    {
        try
        {
            using var authority = _phones.Authority(Environment.MachineName);
            return PcConnection.FingerprintOf(authority.RawData);
        }
        catch (Exception ex) when (ex is CryptographicException or InvalidOperationException or IOException)
        {
            return null;
        }
    }

    private void Remove(string id)
    {
        Stop(id);
        _store.Remove(id);
        foreach (var (tab, _) in _watches.Where(w => w.Value.Pc == id))
            Unwatch(tab);
        Post();
    }

    private void Stop(string id)
    {
        if (_live.TryRemove(id, out var live))
            live.Stop.Cancel();
    }

    /// <summary>
    /// Keeps one computer’s picture current for as long as it is on the list.
    /// A failed connection is retried: an office PC that is asleep now will be
    /// reachable again, and the list exists <i>to</i> pick it up when it is.
    /// </summary>
    private void Keep(RemotePc pc)
    {
        var live = new Live();
        _live[pc.Id] = live;
        _ = Task.Run(async () =>
        {
            using var stop = CancellationTokenSource.CreateLinkedTokenSource(live.Stop.Token, _stop.Token);
            while (!stop.IsCancellationRequested)
            {
                await RunStateAsync(pc, live, stop.Token).ConfigureAwait(false);
                live.Online = false;
                Post();
                try
                {
                    await Task.Delay(RetryAfter, stop.Token).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    return;
                }
            }
        });
    }

    /// <summary>One connection’s output of the <c>state</c> view, until it ends.</summary>
    private async Task RunStateAsync(RemotePc pc, Live live, CancellationToken stop)
    {
        try
        {
            using var socket = await PcConnection.ConnectAsync(pc, stop).ConfigureAwait(false);
            live.Socket = socket;
            live.Online = true;
            live.Error = null;
            Post();

            while (await PcConnection.ReceiveAsync(socket, stop).ConfigureAwait(false) is { } message)
            {
                var type = message["type"].AsText();
                if (type == "answered" && message["op"].AsText() == "manage")
                {
                    // The answer to a question somebody is waiting on.
                    live.Answer?.TrySetResult(message);
                    continue;
                }
                if (type != "state")
                    continue;

                if (message["state"] is not { } view)
                    continue;
                live.State = view.ToJsonString();

                // The machine’s real name, which the user need never type and
                // should show after a rename rather than keep the first guess.
                if (message["computer"].AsText() is { Length: > 0 } name && name != pc.Name)
                {
                    pc = pc with { Name = name };
                    _store.Add(pc);
                }
                Post();
            }
            live.Error = "It closed the connection.";
        }
        catch (Exception ex) when (ex is WebSocketException or IOException or OperationCanceledException
                                       or System.Security.Authentication.AuthenticationException)
        {
            live.Error = stop.IsCancellationRequested ? null : "Can’t be reached now.";
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            CrashLog.Caught(ex);
            live.Error = "Can’t be reached now.";
        }
        finally
        {
            live.Socket = null;
        }
    }

    private async Task ManageAsync(PcManage m) =>
        _page.Post(new PcManaged(m.RequestId, await AskAsync(m).ConfigureAwait(false)));

    /// <summary>A refusal the computer gave, in words fit to show — or nothing when it worked.</summary>
    internal static string? ErrorOf(JsonObject answer) =>
        answer["ok"].AsBool() == true
            ? null
            : answer["error"].AsText() ?? "That didn’t go through.";

    /// <summary>
    /// Asks the computer to manage something, on the connection it already
    /// holds for its list — one question at a time.
    /// </summary>
    private async Task<string?> AskAsync(PcManage m)
    {
        var name = _store.List().FirstOrDefault(p => p.Id == m.Id)?.Name ?? "That computer";
        if (!_live.TryGetValue(m.Id, out var live)
            || live.Socket is not { } socket
            || JsonNode.Parse(m.Args.GetRawText()) is not JsonObject message)
        {
            return name + " can’t be reached now.";
        }
        message["op"] = "manage";

        await live.Asking.WaitAsync(_stop.Token).ConfigureAwait(false);
        var answer = new TaskCompletionSource<JsonObject>(TaskCreationOptions.RunContinuationsAsynchronously);
        live.Answer = answer;
        try
        {
            await PcConnection.SendAsync(socket, live.Gate, message, _stop.Token).ConfigureAwait(false);
            return ErrorOf(await answer.Task.WaitAsync(AskFor, _stop.Token).ConfigureAwait(false));
        }
        catch (Exception ex) when (ex is WebSocketException or IOException or OperationCanceledException
                                       or TimeoutException or ObjectDisposedException)
        {
            return name + " didn’t answer.";
        }
        finally
        {
            live.Answer = null;
            live.Asking.Release();
        }
    }

    /// <summary>
    /// Opens one tab’s view of another computer’s terminal. Closing the tab
    /// closes the view, not the terminal: that stays where it runs.
    /// </summary>
    private async Task WatchAsync(PcWatch m)
    {
        Unwatch(m.Tab);
        var pc = _store.List().FirstOrDefault(p => p.Id == m.Id);
        if (pc is null)
        {
            _page.Post(new PcLost(m.Tab, "That computer isn’t paired any more."));
            return;
        }

        var stop = CancellationTokenSource.CreateLinkedTokenSource(_stop.Token);
        try
        {
            var socket = await PcConnection.ConnectAsync(pc, stop.Token).ConfigureAwait(false);
            var watch = new Watch(pc.Id, m.Pane, socket, new SemaphoreSlim(1, 1), stop);
            _watches[m.Tab] = watch;
            await PcConnection.SendAsync(socket, watch.Gate, new JsonObject
            {
                ["op"] = "watch",
                ["pane"] = m.Pane,
                ["cols"] = m.Cols,
                ["rows"] = m.Rows,
            }, stop.Token).ConfigureAwait(false);

            // Reading runs on its own, apart from whoever opened the view.
            _ = Task.Run(() => ReadWatchAsync(m.Tab, pc, watch));
        }
        catch (Exception ex) when (ex is WebSocketException or IOException or OperationCanceledException
                                       or System.Security.Authentication.AuthenticationException)
        {
            if (_watches.TryGetValue(m.Tab, out var stored) && stored.Stop == stop)
                Unwatch(m.Tab);
            else
                stop.Dispose();
            _page.Post(new PcLost(m.Tab, pc.Name + " can’t be reached now."));
        }
    }

    private void Unwatch(string tab)
    {
        if (!_watches.TryRemove(tab, out var watch))
            return;
        watch.Stop.Cancel();
        // A receive blocked on a socket ignores the cancellation token, so the
        // link is unblocked directly.
        watch.Socket.Abort();
        watch.Socket.Dispose();
        watch.Stop.Dispose();
    }

    /// <summary>
    /// The agent prompts the open terminal on the other computer is using
    /// right now, asked of that computer itself.
    /// </summary>
    private async Task PromptsAsync(FromPage.PcPrompts m)
    {
        if (!_watches.TryGetValue(m.Tab, out var watch))
        {
            _page.Post(new PromptsListed(m.RequestId, [], "That terminal isn’t connected now.", null));
            return;
        }

        try
        {
            var asked = await _files.AskAsync(
                RemotePcFiles.TerminalId(watch.Pc, watch.Pane), "/api/prompts", new JsonObject()).ConfigureAwait(false);
            // The steps come back in the same answer as the prompts.
            _page.Post(new PromptsListed(
                m.RequestId,
                PcPromptsApi.Read(asked),
                null,
                PcPromptsApi.ReadSteps(asked)));
        }
        catch (IOException ex)
        {
            _page.Post(new PromptsListed(m.RequestId, [], ex.Message, null));
        }
    }

    /// <summary>
    /// Forwards keystrokes to where the terminal is, in pieces no longer than
    /// <see cref="MaxInput"/>.
    /// </summary>
    private async Task InputAsync(PcInput m)
    {
        for (var at = 0; at < m.Data.Length; at += MaxInput)
            await SendToAsync(m.Tab, new JsonObject
            {
                ["op"] = "input",
                ["data"] = m.Data.Substring(at, Math.Min(MaxInput, m.Data.Length - at)),
            }).ConfigureAwait(false);
    }

    private void SendTo(string tab, JsonObject message) => _ = SendToAsync(tab, message);

    private async Task SendToAsync(string tab, JsonObject message)
    {
        if (!_watches.TryGetValue(tab, out var watch))
            return;
        message["pane"] = watch.Pane;
        try
        {
            await PcConnection.SendAsync(watch.Socket, watch.Gate, message, watch.Stop.Token).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is WebSocketException or IOException or OperationCanceledException
                                       or ObjectDisposedException)
        {
            // A link gone between the check and the send; its tab’s notice is
            // already on the way from the reader.
        }
    }

    public void Dispose()
    {
        if (Interlocked.Exchange(ref _disposed, 1) == 1)
            return;
        _stop.Cancel();
        foreach (var tab in _watches.Keys.ToList())
            Unwatch(tab);
        _stop.Dispose();
    }

    /// <summary>
    /// A computer’s connection that outlives the page, with what it last said.
    /// </summary>
    private sealed class Live
    {
        /// <summary>Stopping this one computer, apart from stopping them all.</summary>
        public CancellationTokenSource Stop { get; } = new();

        /// <summary>One message at a time on its socket.</summary>
        public SemaphoreSlim Gate { get; } = new(1, 1);

        /// <summary>One question at a time — its answer must be its own.</summary>
        public SemaphoreSlim Asking { get; } = new(1, 1);

        public volatile bool Online;
        public volatile string? Error;
        public volatile string? State;
        public volatile ClientWebSocket? Socket;
        public volatile TaskCompletionSource<JsonObject>? Answer;
    }

    /// <summary>One open card on another computer’s terminal.</summary>
    private sealed record Watch(
        string Pc, string Pane, ClientWebSocket Socket, SemaphoreSlim Gate, CancellationTokenSource Stop);

    /// <summary>The field names of the messages.</summary>
    private static class Fields
    {
        public const string Type = "type";
        public const string Op = "op";
        public const string Pane = "pane";
        public const string Data = "data";
        public const string Cols = "cols";
        public const string Rows = "rows";
        public const string State = "state";
        public const string Ok = "ok";
        public const string Error = "error";
    }

    /// <summary>The kinds of messages and operations.</summary>
    private static class Kinds
    {
        public const string State = "state";
        public const string Screen = "screen";
        public const string Output = "output";
        public const string Answered = "answered";
        public const string Watch = "watch";
        public const string Input = "input";
        public const string Size = "size";
        public const string Refresh = "refresh";
        public const string Manage = "manage";
    }
}
