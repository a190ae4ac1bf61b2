using System.Text.Json.Nodes;
using Braneto.Shared;

namespace Braneto.Desktop.Features;

/// <summary>
/// The <c>history</c> method: the commands the user ran, newest first, narrowed as
/// <c>braneto history</c> asks — every word in the command, only the failed ones, only those
/// run in a folder that names a text — and at most as many as asked for.
/// </summary>
internal static class ApiHistory
{
    public static JsonArray Search(string listJson, JsonObject request)
    {
        var words = (request[ApiFields.Query].AsText() ?? "")
            .Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        var failed = request[ApiFields.Failed].AsBool() == true;
        var folder = request[ApiFields.In].AsText();
        var limit = request[ApiFields.Limit].AsInt() is > 0 and var asked ? asked : ApiDefaults.HistoryLimit;

        var found = (JsonNode.Parse(listJson) as JsonArray ?? [])
            .OfType<JsonObject>()
            .Where(entry => entry[ApiFields.Command].AsText() is { } command
                && words.All(word => command.Contains(word, StringComparison.OrdinalIgnoreCase)))
            .Where(entry => !failed || entry[ApiFields.ExitCode].AsLong() is { } code && code != 0)
            .Where(entry => string.IsNullOrEmpty(folder)
                || entry[ApiFields.Cwd].AsText()?.Contains(folder, StringComparison.OrdinalIgnoreCase) == true)
            .OrderByDescending(entry => entry[ApiFields.At].AsLong() ?? 0)
            .Take(limit)
            .Select(entry => entry.DeepClone());
        return [.. found];
    }
}
