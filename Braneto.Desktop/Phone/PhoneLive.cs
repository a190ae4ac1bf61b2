using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Braneto.Shared;

namespace Braneto.Desktop.Phone;

/// <summary>
/// The living phones on one computer.
///
/// Output is batched per phone at 40 ms so a chatty process
/// can't blow its buffer.
/// </summary>
internal sealed class PhoneLive : IDisposable
{
    /// <summary>What a phone says about itself stays small.</summary>
    private const int MaxMessage = 16 * 1024;
    private const int MinCols = 20;
    private const int MaxCols = 400;
    private const int MinRows = 4;
    private const int MaxRows = 200;

    private const string TypeField = "type";
    private const string StateField = "state";
    public const string ComputerField = "computer";
    private const string OpField = "op";
    private const string PaneField = "pane";
    private const string DataField = "data";
    private const string ShownField = "shown";
    private const string ColsField = "cols";
    private const string RowsField = "rows";
    public const string ByField = "by";

    private readonly ConcurrentDictionary<WebSocket, Phone> _phones = new();
    private string _state = "{}";
    private readonly Timer _flush;
    private static readonly TimeSpan OutputEvery = TimeSpan.FromMilliseconds(40);

    public PhoneLive()
    {
        // 40 ms rather than per byte: a chatty process won't blow a phone's buffer.
        _flush = new Timer(_ => Flush(), null, OutputEvery, OutputEvery);
    }

    /// <summary>Render a session's screen as text.</summary>
    public Func<string, Task<string>>? Screen { get; set; }

    /// <summary>There is new output on this pane; each open phone gets it batched.</summary>
    public void Output(string pane, string data)
    {
        foreach (var phone in _phones.Values)
        {
            if (phone.Watching != pane) continue;

            // Locked because Flush drains Pending on the timer thread.
            lock (phone.Pending) phone.Pending.Append(data);
        }
    }

    private void Flush()
    {
        foreach (var (socket, phone) in _phones)
        {
            // A phone still waiting for its screen gets nothing yet.
            if (!phone.Ready) continue;

            var pane = phone.Watching;
            if (pane is null) continue;

            string data;
            lock (phone.Pending)
            {
                if (phone.Pending.Length == 0) continue;
                data = phone.Pending.ToString();
                phone.Pending.Clear();
            }

            // Not awaited; the phone's gate keeps these sends in order.
            SendAsync(socket, new JsonObject
            {
                [TypeField] = Kinds.Output,
                [PaneField] = pane,
                [DataField] = data,
            }.ToJsonString());
        }
    }

    /// <summary>A phone asked something not handled here; the answer goes back to it.</summary>
    public Func<string, JsonObject, Task<JsonObject>>? Received { get; set; }

    public int Count => _phones.Count;

    /// <summary>And the player to tell the settled size to.</summary>
    public Action<string, Viewer?>? Sized { get; set; }

    /// <summary>New state, sent to every phone.</summary>
    public void SetState(string stateJson)
    {
        _state = stateJson;
        var text = StateMessage();
        foreach (var socket in _phones.Keys) SendAsync(socket, text);
    }

    /// <summary>
    /// _state is pasted in as raw JSON, so it must already be valid JSON. The machine name is
    /// serialized so its quotes and escapes are right.
    /// </summary>
    private string StateMessage() =>
        $$"""{"{{TypeField}}":"{{StateField}}","{{ComputerField}}":{{JsonSerializer.Serialize(Environment.MachineName)}},"{{StateField}}":{{_state}}}""";

    /// <summary>Whether something is open on a device — the signal to wake its lock screen.</summary>
    public bool IsOpenOn(string device) => _phones.Values.Any(p => p.Device == device && p.Shown);

    /// <summary>Whether a phone can see a session — so sending it a command wakes the device that shows it.</summary>
    public bool IsShownOnPhone(string pane) => _phones.Values.Any(p => p.Watching == pane && p.Shown);

    /// <summary>A phone has brought something up that had been set down.</summary>
    public Action<string>? Opened { get; set; }

    /// <summary>One phone's conversation.</summary>
    public async Task RunAsync(WebSocket socket, string device, string address, CancellationToken stop)
    {
        var me = new Phone(device, address);
        // Registered before the first send, because SendAsync drops sockets that are not in
        // _phones.
        _phones[socket] = me;

        try
        {
            await SendAsync(socket, StateMessage()).ConfigureAwait(false);

            while (socket.State == WebSocketState.Open && !stop.IsCancellationRequested)
            {
                var text = await LiveMessages.ReceiveAsync(socket, MaxMessage, stop).ConfigureAwait(false);
                if (text is null) return;

                await HandleAsync(socket, me, LiveMessages.Parse(text)).ConfigureAwait(false);
            }
        }
        catch (Exception e) when (e is WebSocketException or OperationCanceledException or IOException or ObjectDisposedException) { }
        catch (Exception e) when (e is not OutOfMemoryException) { CrashLog.Caught(e); }
        finally
        {
            // A phone that leaves takes its say with it — if nothing is left
            // to make the room bigger, the room has to give back.
            Leave(me);
            // Removed before Tell so the leaving phone is not named among the watchers. After
            // this, SendAsync drops anything still aimed at this socket.
            _phones.TryRemove(socket, out var left);
            Tell(me.Watching);
            // A send still waiting on the gate may now see ObjectDisposedException, which
            // SendAsync swallows.
            left?.Gate.Dispose();
            socket.Abort();
            socket.Dispose();
        }
    }

    private async Task HandleAsync(WebSocket socket, Phone me, JsonObject? message)
    {
        var op = message is null ? null : JsonRead.AsText(message[OpField]);

        if (op is "watch" or "unwatch")
        {
            // "unwatch" passes no message, so the pane becomes null.
            await WatchAsync(socket, me, op == "watch" ? message : null).ConfigureAwait(false);
        }
        else if (op == "size")
        {
            // op was read from message, so message is not null here.
            Resize(me, message!);
        }
        else if (op == "seen")
        {
            Seen(me, message);
        }
        else if (op == "refresh" && me.Watching is { } pane)
        {
            await SendScreenAsync(socket, me, pane).ConfigureAwait(false);
        }
        else if (Received is not null && message is not null)
        {
            var answer = await Received(me.Device, message).ConfigureAwait(false);
            // Whatever type the handler set is overwritten, so the phone can tell answers from
            // pushed messages.
            answer[TypeField] = Kinds.Answered;
            await SendAsync(socket, answer.ToJsonString()).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Whether the screen showing belongs to a live page.
    ///
    /// Backgrounding a page does not close the socket — so that signal is
    /// useless here. Instead the page says whether it can see. Set-down is a
    /// message, not a deadline.
    ///
    /// The first time a device says it is shown, there is an opening.
    /// </summary>
    private void Seen(Phone phone, JsonObject? message)
    {
        var was = phone.Shown;
        // A missing or unreadable "shown" counts as shown.
        phone.Shown = (message is null ? null : JsonRead.AsBool(message[ShownField])) ?? true;
        // Only a change from hidden to shown, on a phone that is watching something, counts as an
        // opening.
        if (phone.Shown && !was && phone.Watching is { } pane) Opened?.Invoke(pane);
    }

    /// <summary>What a device is showing, said on the socket it was shown with.</summary>
    private async Task WatchAsync(WebSocket socket, Phone phone, JsonObject? watch)
    {
        var pane = watch is null ? null : JsonRead.AsText(watch[PaneField]);

        var was = phone.Watching;
        // Leave reads phone.Watching to learn which pane gets its room back, so it has to run
        // before Watching changes.
        if (was != pane) Leave(phone);

        // Not live again until the new screen has been sent.
        phone.Ready = false;

        phone.Watching = pane;
        // Both panes are told: the one left loses a watcher and the one joined gains one.
        if (was != pane) { Tell(was); Tell(pane); }
        if (pane is null) return;

        // pane came from watch, so watch is not null here.
        Resize(phone, watch!);
        if (phone.Shown) Opened?.Invoke(pane);
        await SendScreenAsync(socket, phone, pane).ConfigureAwait(false);
    }

    private async Task SendScreenAsync(WebSocket socket, Phone phone, string pane)
    {
        // Pending output is dropped because the screen about to be read already shows it; anything
        // arriving after this is held by Flush until Ready is set again.
        phone.Ready = false;
        lock (phone.Pending) phone.Pending.Clear();

        string? screen;
        try { screen = Screen is null ? "" : await Screen(pane).ConfigureAwait(false); }
        catch (InvalidOperationException) { screen = ""; } // a normal state, not a crash

        await SendAsync(socket, new JsonObject
        {
            [TypeField] = Kinds.Screen,
            [PaneField] = pane,
            [DataField] = screen,
        }.ToJsonString()).ConfigureAwait(false);

        // Live once the screen has been read, not once it has been written.
        phone.Ready = phone.Watching == pane;
    }

    private void Resize(Phone phone, JsonObject message)
    {
        var pane = phone.Watching;
        // A size for a pane this phone is not watching is ignored.
        if (pane is null || JsonRead.AsText(message[PaneField]) != pane) return;

        if (JsonRead.AsInt(message[ColsField]) is not { } cols
            || JsonRead.AsInt(message[RowsField]) is not { } rows) return;

        // A zero or negative size means the phone gives up its say, the same as leaving.
        if (cols <= 0 || rows <= 0) { Leave(phone); return; }

        // For example, 1000 by 2 becomes 400 by 4.
        var size = new GridSize(Math.Clamp(cols, MinCols, MaxCols), Math.Clamp(rows, MinRows, MaxRows));

        // Names *before* anything is gated, so the desktop can say whose it
        // wants back.
        Release(pane, phone, NameOf?.Invoke(phone.Device) ?? SomeoneElse);

        phone.Size = size;
        Sized?.Invoke(pane, new Viewer(size, phone.Device, phone.Address));
    }

    /// <summary>A phone that offers no size is not saying anything.</summary>
    private void Leave(Phone phone)
    {
        var pane = phone.Watching;
        if (pane is null || phone.Size is null) return;

        phone.Size = null;

        // The size passes to another phone still sized on this pane. With none, null tells the
        // player the room is its own again.
        var other = _phones.Values.FirstOrDefault(p => p != phone && p.Watching == pane && p.Size is not null);
        Sized?.Invoke(pane, other?.Size is { } size ? new Viewer(size, other.Device, other.Address) : null);
    }

    /// <summary>The player wants the room back; phones that were using it are gated off.</summary>
    public void TakeBack(string pane)
    {
        // With no keeper, every sized phone is released. The player is told only if at least one
        // was.
        if (Release(pane, keeper: null, by: null)) Sized?.Invoke(pane, null);
    }

    /// <summary>Who the desktop should say is holding a room once it is their own.</summary>
    public Func<string, string?>? NameOf { get; set; }

    /// <summary>The plain fallback where the device's name is not known.</summary>
    private const string SomeoneElse = "Another phone or computer";

    /// <summary>Everything that wants to know when the room is shared, or back.</summary>
    public Action<string, IReadOnlyList<string>>? Watchers { get; set; }

    private void Tell(string? pane)
    {
        // Names are de-duplicated, so two phones with the same name are listed once, and sorted
        // ignoring case.
        if (pane is not null && Watchers is { } watchers)
            watchers(pane, _phones.Values.Where(p => p.Watching == pane)
                .Select(p => NameOf?.Invoke(p.Device) ?? SomeoneElse)
                .Distinct()
                .Order(StringComparer.CurrentCultureIgnoreCase)
                .ToList());
    }

    private bool Release(string pane, Phone? keeper, string? by)
    {
        // A snapshot, because Size is cleared while looping.
        var released = _phones
            .Where(p => p.Value != keeper && p.Value.Watching == pane && p.Value.Size is not null)
            .ToList();

        var message = new JsonObject
        {
            [TypeField] = Kinds.Released,
            [PaneField] = pane,
            [ByField] = by,
        }.ToJsonString();

        foreach (var (socket, phone) in released)
        {
            phone.Size = null;
            SendAsync(socket, message);
        }

        return released.Count > 0;
    }

    public void Dispose()
    {
        // The timer is stopped first so Flush sends nothing while sockets are aborted.
        _flush.Dispose();
        CloseAll();
    }

    public void CloseAll()
    {
        // Aborting ends each RunAsync loop, and that loop's finally does the per-phone cleanup.
        foreach (var socket in _phones.Keys) socket.Abort();
    }

    private async Task SendAsync(WebSocket socket, string text)
    {
        if (!_phones.TryGetValue(socket, out var phone)) return;

        try
        {
            // One send at a time per socket: Flush, SetState and Release fire sends without
            // awaiting them, and a WebSocket allows only one outstanding send.
            await phone.Gate.WaitAsync().ConfigureAwait(false);
            try
            {
                await socket.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(text)), WebSocketMessageType.Text, true, CancellationToken.None).ConfigureAwait(false);
            }
            finally
            {
                phone.Gate.Release();
            }
        }
        catch (Exception e) when (e is WebSocketException or ObjectDisposedException or IOException) { }
    }

    /// <summary>The kinds of message a phone is sent.</summary>
    public static class Kinds
    {
        public const string State = "state";
        public const string Answered = "answered";
        public const string Screen = "screen";
        public const string Output = "output";
        public const string Released = "released";
    }

    /// <summary>One phone's state, and the pane it is showing.</summary>
    private sealed class Phone(string device, string address)
    {
        public string Device { get; } = device;
        public string Address { get; } = address;

        /// <summary>
        /// Volatile because the receive loop, the timer and outside callers all read and write
        /// these fields.
        /// </summary>
        public volatile string? Watching;

        /// <summary>Whether it is currently looking at what it asked for — and so, whether it is waiting.</summary>
        public volatile bool Ready;

        /// <summary>What the phone fits, in the screen's own terms.</summary>
        public volatile GridSize? Size;

        /// <summary>
        /// Whether something is open on this device.
        ///
        /// A fresh connection is shown, because nothing has said otherwise.
        /// </summary>
        public volatile bool Shown = true;

        public SemaphoreSlim Gate { get; } = new(1, 1);
        public StringBuilder Pending { get; } = new();
    }

    /// <summary>The size a phone can fit a screen into, in cells.</summary>
    public sealed record GridSize(int Cols, int Rows);

    /// <summary>A phone's size, and what to call it.</summary>
    public sealed record Viewer(GridSize Size, string? Device, string? Address);
}
