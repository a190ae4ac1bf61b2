using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Braneto.Desktop.Backends.Codex;
using Braneto.Desktop.Messaging;
using Braneto.Desktop.Services;
using Braneto.Shared;

namespace Braneto.Desktop.Features;

/// <summary>
/// The models Codex's own picker offers, read from the list Codex keeps of them, and the one it
/// starts with: the user's <c>model</c> setting, else the first listed.
/// </summary>
internal sealed partial class CodexModelsHandler(PageChannel page) : IMessageHandler
{
    private static class Fields
    {
        public const string Models = "models";
        public const string Slug = "slug";
        public const string DisplayName = "display_name";
        public const string Description = "description";
        public const string Visibility = "visibility";
        public const string Priority = "priority";
    }

    /// <summary>The visibility of a model the picker shows.</summary>
    private const string Listed = "list";

    public void Register(MessageRouter router)
    {
        router.On<FromPage.CodexModelsAsk>(_ => Task.Run(Send));
    }

    private void Send()
    {
        var models = Read(CodexFiles.ModelsCache());
        page.Post(new ToPage.CodexModelList(models, Configured(CodexFiles.Config()) ?? models.FirstOrDefault()?.Id ?? ""));
    }

    /// <summary>The listed models in the picker's order; none when there is no list or it doesn't read.</summary>
    internal static IReadOnlyList<CodexModel> Read(string cache)
    {
        try
        {
            using var stream = File.OpenRead(cache);
            if (JsonNode.Parse(stream) is not JsonObject root || root[Fields.Models] is not JsonArray models) return [];
            return models.OfType<JsonObject>()
                .Where(m => m[Fields.Visibility].AsText() is null or Listed)
                .OrderBy(m => m[Fields.Priority].AsLong() ?? long.MaxValue)
                .Select(m => m[Fields.Slug].AsText() is { Length: > 0 } slug
                    ? new CodexModel(slug, m[Fields.DisplayName].AsText() ?? slug, m[Fields.Description].AsText())
                    : null)
                .OfType<CodexModel>()
                .ToList();
        }
        catch (Exception e) when (Storage.IsFileError(e) || e is JsonException)
        {
            return [];
        }
    }

    /// <summary>The <c>model</c> set at the top of Codex's settings, before any table; null when there is none.</summary>
    internal static string? Configured(string config)
    {
        try
        {
            foreach (var line in File.ReadLines(config))
            {
                if (line.TrimStart().StartsWith('[')) break;
                if (ModelSetting().Match(line) is { Success: true } match) return match.Groups[1].Value;
            }
        }
        catch (Exception e) when (Storage.IsFileError(e)) { }
        return null;
    }

    [GeneratedRegex("""^\s*model\s*=\s*["']([^"']+)["']""")]
    private static partial Regex ModelSetting();
}
