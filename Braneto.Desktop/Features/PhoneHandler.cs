/*
 * Connects the page, paired phones and terminal sessions on this PC. The constructor plugs
 * callbacks into PhoneLive and subscribes to settings saves and terminal output. Update starts or
 * stops the PhoneServer from the Remote settings and the store's lock state, then posts status to
 * the page. Register routes page messages for pairing, removal, alerts, held "away" alerts and
 * test alerts. Requests from a phone go through ReceivedAsync by their "op": typing and clipboard
 * are handled here, while manage and answer requests are passed on to the page through
 * AskPageAsync.
 */
using System.Text.Json.Nodes;
using Braneto.Desktop.Messaging;
using static Braneto.Desktop.Messaging.FromPage;
using static Braneto.Desktop.Messaging.ToPage;
using Braneto.Desktop.Phone;
using Braneto.Desktop.Security;
using Braneto.Desktop.Services;
using Braneto.Shared;

namespace Braneto.Desktop.Features;

/// <summary>The phone remote on the PC: the web server for paired phones and the web push alerts
/// that reach them.</summary>
internal sealed partial class PhoneHandler : IMessageHandler, IStartable, IDisposable
{
    private const string PhoneFolder = "phone";
    /// <summary>
    /// Longest alert body sent with details shown: longer text keeps its first 179 characters plus
    /// "…".
    /// </summary>
    private const int MaxBody = 180;

    private const string AlertTitle = "Braneto";
    private const string ScheduleAlert = "schedule";
    /// <summary>
    /// Largest single write a phone may send to a terminal; an empty write is refused too.
    /// </summary>
    private const int MaxInput = 4096;
    private const string InputOp = "input";
    private const string OpField = "op";
    private const string DataField = "data";
    private const string ManageOp = "manage";
    private const string ByField = "by";
    private const string ActionField = "action";
    /// <summary>
    /// Reply text longer than this is refused before it reaches the page.
    /// </summary>
    private const int MaxReply = 4000;
    /// <summary>
    /// States worded as "An agent finished." when details are hidden; any other state except
    /// "schedule" reads "An agent needs you."
    /// </summary>
    private static readonly string[] Finished = ["done"];
    /// <summary>
    /// The only choices AnswerAsync relays; a missing choice is null and fails the check.
    /// </summary>
    private static readonly string[] Choices = ["approve", "always", "reject", "reply"];
    private readonly PageApi _api;
    private readonly TerminalSessions _sessions;
    private readonly PhoneClips _clips;

    /// <summary>
    /// Built with the send callback, the idle clock and AwayAfter; holds alerts by pane id until
    /// they are sent or dropped.
    /// </summary>
    private readonly PhoneAwayAlerts _away;
    /// <summary>
    /// Null while Remote is off, the store is locked or the last start failed.
    /// </summary>
    private PhoneServer? _server;
    /// <summary>
    /// Port the running server was started on, so a port change in settings forces a restart.
    /// </summary>
    private int _port;
    /// <summary>
    /// Last start failure shown in the status, cleared at the start of each Update.
    /// </summary>
    private string? _error;
    private readonly PcFilesApi _files;
    private readonly PcPromptsApi _prompts;

    /// <summary>The name of the remote PC with this fingerprint, for the phones it serves.</summary>
    private string? ShownComputer(string fingerprint) => _computers.List()
        .FirstOrDefault(pc =>
            PcConnection.FingerprintOf(Convert.FromBase64String(pc.Authority)) == fingerprint)?.Name;

    private readonly PageChannel _page;
    private readonly ISettingsStore _settings;
    private readonly PhoneStore _store;
    private readonly PhoneLive _live;
    private readonly RemotePcStore _computers;

    public PhoneHandler(PageChannel page, ISettingsStore settings, PhoneStore store,
        PhoneLive live, PageApi api, TerminalSessions sessions, PhoneClips clips, PcFilesApi files,
        RemotePcStore computers, PcPromptsApi prompts)
    {
        _page = page;
        _settings = settings;
        _store = store;
        _live = live;
        _api = api;
        _sessions = sessions;
        _clips = clips;
        _files = files;
        _computers = computers;
        _prompts = prompts;

        // Every settings save re-runs Update, so turning Remote on or off or changing the port
        // takes effect at once.
        settings.Saved += _ => Update();
        live.Received = ReceivedAsync;
        live.Screen = ScreenAsync;
        // The phone is null when no phone has sized the pane, and the name is then null as well.
        live.Sized = (pane, phone) => _page.Post(SizeOf(pane, phone,
            phone is null ? null : store.List().FirstOrDefault(d => d.Id == phone.Device)?.Name));
        live.Opened = pane => _page.Post(new PhoneSeen(pane));
        live.Watchers = (pane, names) => _page.Post(new PhoneViewers(pane, names));
        // Strips the app's own suffix: "Kitchen (Braneto)" becomes "Kitchen"; an unknown device
        // gives null.
        live.NameOf = device =>
        {
            var name = store.List().FirstOrDefault(d => d.Id == device)?.Name;
            if (name is null) { return null; }
            return name.EndsWith(" (Braneto)", StringComparison.Ordinal)
                ? name[..^" (Braneto)".Length]
                : name;
        };
        // Terminal output reaches phones only while the server runs (see Printed).
        sessions.Output += Printed;
        // Held alerts are sent with a null device, the same target the test alert uses for every
        // paired device.
        _away = new PhoneAwayAlerts(alert => AlertAsync(null, alert), UserIdle.Since, AwayAfter);
    }

    /// <summary>Where the tapped alert lands: the pane's terminal.</summary>
    private static string OpenUrl(string? pane) =>
        pane is null ? "/" : "/?open=" + Uri.EscapeDataString(pane);

    /// <summary>A phone's size on a pane, its name without the app's own suffix.</summary>
    private static PhoneSize SizeOf(string pane, PhoneLive.Viewer? phone, string? name)
    {
        // ours is false for a null name, so it being true means name is non-null for the slice
        // below.
        var ours = name?.EndsWith(" (Braneto)", StringComparison.Ordinal) ?? false;
        return new PhoneSize(pane, phone?.Size.Cols, phone?.Size.Rows,
            ours ? name![..^" (Braneto)".Length] : name, phone?.Address, ours);
    }

    /// <summary>
    /// The idle threshold for "away" mode, also given to PhoneAwayAlerts.
    /// </summary>
    public static readonly TimeSpan AwayAfter = TimeSpan.FromSeconds(60);

    /// <summary>The page's test alert: the app's title rather than a print's own, and no tag.</summary>
    private static JsonObject TestAlert => new()
    {
        [Alert.Title] = AlertTitle,
        [Alert.Body] = "Alerts reach this phone.",
    };

    /// <summary>
    /// "away" with inFront true: idle 90 s gives true, idle 30 s gives false, and null idle gives
    /// false because the lifted comparison is false. Any other mode gives false.
    /// </summary>
    public static bool ShouldAlert(string mode, bool inFront, TimeSpan? idle) => mode switch
    {
        "always" => true,
        "away" => !inFront || idle >= AwayAfter,
        _ => false,
    };

    public static JsonObject AlertFor(PhoneAlert m, bool hideDetails)
    {
        // Hidden details: a generic body chosen by state, still tagged and linked to the pane.
        if (hideDetails)
        {
            return new JsonObject
            {
                [Alert.Title] = AlertTitle,
                [Alert.Body] = m.State == ScheduleAlert ? "A schedule ran."
                    : Finished.Contains(m.State) ? "An agent finished."
                        : "An agent needs you.",
                [Alert.Tag] = m.Id,
                [Alert.Url] = OpenUrl(m.Id),
            };
        }

        // Redaction runs before the length cut, so the cut counts the redacted text.
        var body = SecretRedactor.Redact(m.Body ?? "");
        return new JsonObject
        {
            [Alert.Title] = m.Title ?? AlertTitle,
            [Alert.Body] = body.Length > MaxBody ? body[..(MaxBody - 1)].TrimEnd() + "…" : body,
            [Alert.Tag] = m.Id,
            [Alert.Url] = OpenUrl(m.Id),
        };
    }

    /// <summary>
    /// A missing or unknown op falls through to AnswerAsync, which refuses anything that is not a
    /// known choice.
    /// </summary>
    private Task<JsonObject?> ReceivedAsync(string device, JsonObject message) => JsonRead.AsText(message[OpField]) switch
    {
        InputOp => Task.FromResult<JsonObject?>(Type(message)),
        "clip" => Task.FromResult<JsonObject?>(_clips.Paste(message)),
        "clipText" => Task.FromResult<JsonObject?>(_clips.Text(message)),
        ManageOp => ManageAsync(device, message),
        _ => AnswerAsync(device, message),
    };

    /// <summary>Checked against the settings, then asked of the page.</summary>
    private async Task<JsonObject?> ManageAsync(string device, JsonObject message)
    {
        var action = JsonRead.AsText(message[ActionField]);
        // Refused returns the name of the setting that blocks the action; that name is quoted in
        // the error.
        if (PhoneManage.Refused(action, _settings.Current.Phone) is { } setting)
        {
            return new JsonObject
            {
                [Answer.Ok] = false,
                [OpField] = ManageOp,
                [ActionField] = action,
                [Answer.Error] = "That's off on this PC: Settings › Remote › " + setting + ".",
            };
        }

        try
        {
            // Cloned so the received message stays unchanged and the copy can be attached under
            // "args".
            var args = (JsonObject)message.DeepClone();
            // The phone's display name, without the app's suffix, tells the page who acted.
            args[ByField] = _live.NameOf?.Invoke(device);
            // The page's answer is cloned so it can be edited and returned; a null or non-object
            // answer becomes an empty object.
            var result = (await _api.AskPageAsync("phone:manage",
                new JsonObject { ["args"] = args },
                PhoneManage.Wait(action!)).ConfigureAwait(false))?.DeepClone() as JsonObject ?? [];

            // These two fields overwrite any fields of the same name in the page's answer.
            result[Answer.Ok] = true;
            result[OpField] = ManageOp;
            return result;
        }
        catch (InvalidOperationException failure)
        {
            // Only InvalidOperationException from the page call becomes an error reply; other
            // exceptions propagate.
            return new JsonObject
            {
                [Answer.Ok] = false,
                [OpField] = ManageOp,
                [ActionField] = action,
                [Answer.Error] = failure.Message,
            };
        }
    }

    /// <summary>Gated by the settings: a write — and one Braneto announces, so it cannot pass as
    /// the user's own typing. A multi-byte write is a paste and stays unannounced.</summary>
    private JsonObject Type(JsonObject message)
    {
        var pane = JsonRead.AsText(message["pane"]) ?? "";
        var data = JsonRead.AsText(message[DataField]) ?? "";
        // The setting is checked before the pane, so a disabled phone learns why, not that the
        // terminal is gone.
        if (!_settings.Current.Phone.AllowTyping)
        {
            return new JsonObject
            {
                [Answer.Ok] = false,
                [Answer.Error] = "Typing from the phone is off: Settings › Remote › Allow typing."
            };
        }

        // An empty write, one over 4096 characters and an unknown pane all get the same reply.
        if (data.Length is > MaxInput or 0 || _sessions.Get(pane) is not { } session)
        {
            return new JsonObject { [Answer.Ok] = false, [Answer.Error] = "That terminal is gone." };
        }

        session.Write(data);
        // Length counts UTF-16 units, so a single emoji (two units) counts as a paste and is not
        // announced.
        if (data.Length == 1)
        {
            _page.Post(new PhoneTyped(pane, data));
        }

        return new JsonObject { [Answer.Ok] = true, [OpField] = InputOp };
    }

    /// <summary>Relayed to the page, which resolves it.</summary>
    private async Task<JsonObject?> AnswerAsync(string device, JsonObject message)
    {
        var choice = JsonRead.AsText(message["choice"]);
        var text = JsonRead.AsText(message["text"]) ?? "";
        if (!Choices.Contains(choice) || text.Length > MaxReply)
        {
            return new JsonObject { [Answer.Ok] = false, [Answer.Error] = "Not something a phone can ask." };
        }

        try
        {
            // The pane node is cloned for each use because a JsonNode can belong to only one
            // parent.
            await _api.AskPageAsync("phone:answer",
                new JsonObject { ["args"] = new JsonObject { ["pane"] = message["pane"]?.DeepClone(), ["choice"] = choice, ["text"] = text } }).ConfigureAwait(false);
            return new JsonObject { [Answer.Ok] = true, ["pane"] = message["pane"]?.DeepClone() };
        }
        catch (InvalidOperationException failure)
        {
            return new JsonObject { [Answer.Ok] = false, [Answer.Error] = failure.Message, ["pane"] = message["pane"]?.DeepClone() };
        }
    }

    private static readonly TimeSpan SendTimeout = TimeSpan.FromSeconds(15);
    /// <summary>
    /// One static client for the class, with a 15-second request timeout.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = SendTimeout };

    /// <summary>The page's settings applied to the server. A saved phone key is kept: unpairing is
    /// the user's act, not a side effect of turning Remote off and back on.</summary>
    private void Update()
    {
        var s = _settings.Current.Phone;
        // Stops when Remote is off, the port changed or the store is locked; live connections are
        // closed before the server is disposed.
        if (_server is not null && (!s.Enabled || _port != s.Port || _store.IsLocked))
        {
            _live.CloseAll();
            _server.Dispose();
            _server = null;
        }

        _error = null;
        if (s.Enabled && _server is null)
        {
            // Enabled but locked: no server, and the status carries this message.
            if (_store.IsLocked) { _error = "Unlock Braneto first."; }
            else
            {
                try
                {
                    // Keys are disposed once Start returns; only the VAPID public key is passed
                    // on. Only IOException is caught, and its message becomes the status error.
                    using var authority = _store.Authority(Environment.MachineName);
                    using var vapid = _store.Vapid();
                    _server = PhoneServer.Start(s.Port, Path.Combine(AppPaths.WebRoot, PhoneFolder), _store, _live,
                        authority, WebPush.PublicKey(vapid),
                        device => AlertAsync(device, TestAlert),
                        _files, ShownComputer, _prompts);
                    // Set only after a successful start, so a failed start is retried on the next
                    // Update.
                    _port = s.Port;
                }
                catch (IOException failure) { _error = failure.Message; }
            }
        }

        PostStatus();
    }

    private void PostStatus() => _page.Post(new Messaging.ToPage.PhoneStatus(_server is not null, _server?.SetupUrl, _server?.AppUrl,
        _error, _store.List(), Environment.MachineName));

    public void Register(MessageRouter router)
    {
        // A status request runs a full Update, which can start the server as well as report on it.
        router.On<Messaging.FromPage.PhoneStatus>(_ => Update());

        router.On<PhonePair>(_ =>
        {
            // A pairing code is offered only while the server runs and the store is unlocked;
            // otherwise nothing is posted.
            if (_server is not null && !_store.IsLocked)
            {
                _page.Post(new PhonePairing(_store.OfferCode()));
            }
        });

        router.On<PhoneRemove>(m =>
        {
            // A null device becomes an empty id; every live connection is closed, not just the
            // removed device's.
            _store.Remove(m.Device ?? "");
            _live.CloseAll();
        });

        // The page's state is passed on as raw JSON text.
        router.On<PhoneState>(m => _live.SetState(m.State.GetRawText()));

        router.On<PhoneAlert>(async m =>
        {
            var settingsNow = _settings.Current.Phone;

            // A pane already open on a phone counts as seen.
            if (m.Id is { } shown && _live.IsShownOnPhone(shown))
            {
                _page.Post(new PhoneSeen(shown));
            }

            // Any held alert for this id is dropped first, even with the server down, so a new
            // alert replaces it rather than adding a second one.
            _away.Drop(m.Id);
            if (_server is null) { return; }

            var alert = AlertFor(m, settingsNow.HideDetails);
            // With a null idle time, "away" mode sends nothing now while the page is in front.
            if (ShouldAlert(settingsNow.Alerts, m.InFront,
                UserIdle.Since()))
            {
                await AlertAsync(null, alert).ConfigureAwait(false);
            }
            else if (settingsNow.Alerts == "away")
            {
                // In front but not watching: held, and sent only if the user walks off before
                // it is answered.
                _away.Hold(m.Id, alert);
            }
        });

        // An answered or withdrawn prompt cancels its held alert.
        router.On<PhoneWithdraw>(m => _away.Drop(m.Id));

        router.On<PhoneTakeBack>(m => _live.TakeBack(m.Id));

        // The page's "send a test alert" button: every paired device, and the round trip's own
        // answer is the result.
        router.On<PhoneTest>(async _ =>
        {
            // The page gets both whether the send worked and the reason given.
            var (sent, reason) = await AlertAsync(null, TestAlert).ConfigureAwait(false);
            _page.Post(new PhoneTested(sent, reason));
        });
    }

    public void Start()
    {
        // Subscribed before the first Update, so store changes from then on also post status.
        _store.Changed += PostStatus;
        Update();
    }

    public void Dispose()
    {
        // Undoes the constructor's and Start's subscriptions, then closes connections before the
        // server.
        _store.Changed -= PostStatus;
        _sessions.Output -= Printed;
        _live.CloseAll();
        _server?.Dispose();
        _away.Dispose();
    }

    private void Printed(string pane, string data)
    {
        // Output is dropped while no server runs.
        if (_server is not null) { _live.Output(pane, data); }
    }

    /// <summary>A phone connection's own ask — "what's on screen right now", for its opening
    /// frame — answered by the page's runtime reading its terminal.</summary>
    private async Task<string> ScreenAsync(string pane)
    {
        var result = await _api.AskPageAsync("phone:screen",
            new JsonObject { ["args"] = new JsonObject { ["pane"] = pane } })
            .ConfigureAwait(false);
        // A missing or non-text "data" field gives an empty screen.
        return JsonRead.AsText(result?[DataField]) ?? "";
    }

    /// <summary>
    /// Key names in a web push alert payload.
    /// </summary>
    private static class Alert
    {
        public const string Title = "title";
        public const string Body = "body";
        public const string Tag = "tag";
        public const string Url = "url";
    }

    /// <summary>
    /// Key names in replies to phones.
    /// </summary>
    private static class Answer
    {
        public const string Pane = "pane";
        public const string Choice = "choice";
        public const string Text = "text";
        public const string Ok = "ok";
        public const string Error = "error";
    }
}
