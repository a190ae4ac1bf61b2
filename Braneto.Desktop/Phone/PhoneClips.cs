using System.Text.Json.Nodes;
using Braneto.Desktop.Features;
using Braneto.Desktop.Services;
using static Braneto.Desktop.Messaging.ToPage;
using Braneto.Shared;

namespace Braneto.Desktop.Phone;

/// <summary>
/// Serves the clips library to the phone page — the text behind one clip, and the request to put
/// it into a pane — so <see cref="PhoneServer"/> can stay about the connection, not about the library.
/// <para>
/// Clips stay behind the same Remote settings as typing, and a secret is never returned to the phone.
/// </para>
/// </summary>
internal sealed class PhoneClips(ISettingsStore settings, TerminalSessions sessions, ClipStore clips, PageChannel page)
{
    private ISettingsStore _settings = settings;
    private TerminalSessions _sessions = sessions;
    private ClipStore _clips = clips;
    private PageChannel _page = page;

    public const string PasteOp = "clip";
    public const string TextOp = "clipText";

    /// <summary>Longest text ever returned to the phone — plenty for prompts, and it keeps a clip full
    /// of binary from becoming a page of it.</summary>
    public const int MaxText = 20_000;

    const string OpField = "op";
    const string PaneField = "pane";
    const string IdField = "id";
    const string OkField = "ok";
    const string ErrorField = "error";
    const string TextField = "text";

    /// <summary>Asks the page to paste a clip into <paramref name="message"/>’s pane, once both the
    /// pane and the clip are still there.</summary>
    public JsonObject Paste(JsonObject message)
    {
        var pane = JsonRead.AsText(message[PaneField]) ?? "";
        var id = JsonRead.AsText(message[IdField]) ?? "";

        if (Refused(PasteOp) is { } refusal) return refusal;
        if (_sessions.Get(pane) is null || _clips.TextOf(id) is null) return Failed(PasteOp, "That terminal or clip is gone.");

        _page.Post<PhoneClip>(new PhoneClip(pane, id));
        return new JsonObject { [OkField] = true, [OpField] = PasteOp };
    }

    /// <summary>The text of a clip, for copying on the phone itself. A secret is never returned.</summary>
    public JsonObject Text(JsonObject message)
    {
        var id = JsonRead.AsText(message[IdField]) ?? "";

        if (Refused(TextOp) is { } refusal) return refusal;
        if (_clips.IsSecret(id)) return Failed(TextOp, "A secret isn’t sent to the phone. Paste it into the terminal instead.");
        if (_clips.TextOf(id) is not { } text) return Failed(TextOp, "That clip is gone.");

        return new JsonObject
        {
            [OkField] = true,
            [OpField] = TextOp,
            [TextField] = text.Length > MaxText ? text[..MaxText] : text
        };
    }

    /// <summary>The refusal for a clipboard request the Remote settings do not allow, or null when it may
    /// run — the same two gates for every answer, so they cannot drift apart.</summary>
    private JsonObject? Refused(string op)
    {
        var phone = _settings.Current.Phone;
        return phone.AllowTyping && phone.Clips ? null : Failed(op, "Clipboard on the phone is off: Settings › Remote.");
    }

    private static JsonObject Failed(string op, string error) => new() { [OkField] = false, [OpField] = op, [ErrorField] = error };
}
