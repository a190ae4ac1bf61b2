/*
 * Answers the phone's prompt-history request after checking the SharePrompts setting and requiring
 * a non-empty pane from the JSON body. It asks the page for the pane's sessions via "pc:sessions",
 * then uses PromptsHandler to build that pane's prompts and steps as one JSON object. Read and
 * ReadSteps parse that same object back into AgentPrompt and AgentStep lists, dropping incomplete
 * entries. Replies reuse PcFilesApi's Json and Error.
 */
using System.Net;
using System.Text.Json.Nodes;
using Braneto.Desktop.Features;
using Braneto.Desktop.Messaging;
using Braneto.Desktop.Services;
using Braneto.Shared;

namespace Braneto.Desktop.Phone;

// Prompt history over the phone, against the PC's own.
internal sealed class PcPromptsApi
{
    private readonly PromptsHandler _prompts;
    private readonly PageApi _api;
    private readonly ISettingsStore _settings;

    private const string Refused = "Prompt history is off on that computer: Settings › Remote › Prompt history.";
    private const string Gone = "That terminal is gone.";

    public PcPromptsApi(PromptsHandler prompts, PageApi api, ISettingsStore settings)
    {
        _prompts = prompts;
        _api = api;
        _settings = settings;
    }

    // The sessions come from the PC rather than being trusted off the wire.
    public async Task<PhoneReply> AnswerAsync(PhoneRequest request)
    {
        if (!_settings.Current.Phone.SharePrompts)
        {
            return PcFilesApi.Error(Refused);
        }
        string pane;
        try
        {
            // A parse failure and a body that isn't an object both leave pane null, which gives
            // 400 below.
            pane = JsonNode.Parse(request.Body) is JsonObject body ? JsonRead.AsText(body["pane"]) : null;
        }
        catch (Exception ex) when (ex is System.Text.Json.JsonException or InvalidOperationException)
        {
            pane = null;
        }
        if (string.IsNullOrEmpty(pane))
        {
            return new PhoneReply(HttpStatusCode.BadRequest, "text/plain", System.Array.Empty<byte>(), "");
        }

        JsonNode found;
        try
        {
            found = await _api.AskPageAsync("pc:sessions", new JsonObject
            {
                ["args"] = new JsonObject { ["pane"] = pane },
            }).ConfigureAwait(false);
        }
        catch (InvalidOperationException ex)
        {
            // A failure reported by the page as InvalidOperationException becomes a 409 carrying
            // its message.
            return PcFilesApi.Error(ex.Message);
        }
        // Only an answer whose "found" is exactly true counts; a null answer, false or a missing
        // flag all mean the terminal is gone.
        if (found is not { } || JsonRead.AsBool(found["found"]) != true)
        {
            return PcFilesApi.Error(Gone);
        }

        // Non-text entries are dropped; a missing array gives an empty list, which is still passed
        // to PromptsHandler.
        var sessions = (found["sessions"] as JsonArray)?.Select(s => JsonRead.AsText(s)).OfType<string>().ToList() ?? new List<string>();
        var prompts = new JsonArray(_prompts.Prompts(pane, sessions).Select(p => (JsonNode)new JsonObject
        {
            ["text"] = p.Text,
            ["at"] = p.At,
        }).ToArray());
        var steps = new JsonArray(PromptsHandler.Steps(sessions).Select(s => (JsonNode)new JsonObject
        {
            ["kind"] = s.Kind,
            ["text"] = s.Text,
            ["at"] = s.At,
            ["tool"] = s.Tool,
            ["failed"] = s.Failed,
        }).ToArray());
        return PcFilesApi.Json(new JsonObject { ["prompts"] = prompts, ["steps"] = steps }.ToJsonString());
    }

    // A session's own prompts, as the phone reads them back off the PC.
    public static IReadOnlyList<AgentPrompt> Read(JsonObject answer)
    {
        // Prompts with empty text are dropped, and a missing "at" becomes "".
        return (answer["prompts"] as JsonArray)?.OfType<JsonObject>().Select(p => new AgentPrompt(
            JsonRead.AsText(p["text"]) ?? "",
            JsonRead.AsText(p["at"]) ?? "")).Where(p => p.Text.Length > 0).ToList() ?? new();
    }

    public static IReadOnlyList<AgentStep> ReadSteps(JsonObject answer)
    {
        // "failed" is true only for a JSON true; steps whose kind isn't in AgentStepKind.All or
        // whose "at" is empty are dropped.
        return (answer["steps"] as JsonArray)?.OfType<JsonObject>().Select(s => new AgentStep(
                Str(s, "kind") ?? "", Str(s, "text") ?? "", Str(s, "at") ?? "", Str(s, "tool"),
                s["failed"] is JsonValue f && f.TryGetValue<bool>(out var failed) && failed))
            .Where(s => AgentStepKind.All.Contains(s.Kind) && s.At.Length > 0).ToList() ?? new();
    }

    // Null rather than "": a missing tool travels as JSON null.
    private static string Str(JsonObject o, string name) =>
        o[name] is JsonValue v && v.TryGetValue<string>(out var text) ? text : null;
}
