using System.Text.Json;
using System.Text.Json.Nodes;
using Braneto.Shared;

namespace Braneto.Desktop;

/// <summary>The GitHub issue search: `gh api search/issues` arguments and the read of its page
/// of `{total_count, items:[...]}` JSON down to the app's page.</summary>
internal static class GitHubIssueSearch
{
    /// <summary>An issue page's size.</summary>
    internal const int PageSize = 50;

    /// <summary>The reachable depth — a search yields at most this many results.</summary>
    internal const int MostResults = 1000;

    const string Endpoint = "search/issues";
    const string IssueQualifier = "is:issue";
    const string NewestFirst = "sort=created";
    const string Descending = "order=desc";

    const string TotalCount = "total_count";
    const string Items = "items";
    const string CreatedField = "created_at";

    const string UpdatedField = "updated_at";
    const string WebAddress = "html_url";

    const string Total = "total";
    const string Page = "page";
    const string Pages = "pages";
    const string First = "first";
    const string Capped = "capped";
    const string Issues = "issues";

    /// <summary>The qualifiers of GitHub's search language — a leading one in the typed text is
    /// that language at work, kept apart from the words searched for.</summary>
    static readonly string[] ScopeQualifiers = ["repo:", "org:", "user:", "is:", "type:", "state:"];

    /// <summary>The `gh api` arguments that fetch one `page` of the repository's issues in `state`,
    /// narrowed by the words of `search`, newest first.</summary>
    internal static IReadOnlyList<string> Arguments(string repo, string state, string search, int page)
    {
        if (!GitHubIssueStates.Values.Contains(state)) { throw new ArgumentException("Unknown issue state."); }

        if (page < 1 || (page - 1) * PageSize >= MostResults)
        {
            throw new ArgumentException("There is no such page of issues.");
        }

        // "all" narrows nothing, so it adds no qualifier.
        var type = state == "all" ? "" : $"is:{state}";
        var query = string.Join(' ',
            new[] { $"repo:{repo}", IssueQualifier, type, SearchWords(search) }.Where(s => s.Length > 0));

        return new[]
        {
            "api",
            "-X",
            "GET",
            Endpoint,
            "-f",
            "q=" + query,
            "-f",
            NewestFirst,
            "-f",
            Descending,
            "-f",
            "per_page=" + PageSize.ToString(System.Globalization.CultureInfo.InvariantCulture),
            "-f",
            "page=" + page.ToString(System.Globalization.CultureInfo.InvariantCulture),
        };
    }

    /// <summary>What of the search text is searched for — scope qualifiers removed, because the scope comes
    /// from the page, not from the text. A "#" followed by digits is searched for as the bare number.</summary>
    internal static string SearchWords(string search)
    {
        return string.Join(
            ' ',
            (search ?? "")
                .Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries)
                .Where(word => !ScopeQualifiers.Any(q => word.TrimStart('-').StartsWith(q, StringComparison.OrdinalIgnoreCase)))
                .Select(word => word.Length > 1 && word[0] == '#' && word.Skip(1).All(char.IsAsciiDigit) ? word[1..] : word)
        );
    }

    /// <summary>The app page of GitHub `json` — its count, shaped, and the page number and page count the UI keeps.</summary>
    internal static JsonObject Parse(string json, int page)
    {
        if (JsonNode.Parse(json) is not JsonObject body)
        {
            throw new JsonException("GitHub returned no issues.");
        }

        var total = body[TotalCount].AsInt() ?? throw new JsonException("GitHub returned no issue count.");
        var items = body[Items] as JsonArray ?? throw new JsonException("GitHub returned no issues.");
        return new JsonObject
        {
            [Total] = total,
            [Page] = page,
            [Pages] = (Math.Min(total, MostResults) + PageSize - 1) / PageSize,
            [First] = (page - 1) * PageSize + 1,
            [Capped] = total > MostResults,
            [Issues] = new JsonArray(items.Select(Row).ToArray()),
        };
    }

    /// <summary>One result of GitHub's search — its issue, in the shape the app board and its stores use.</summary>
    static JsonObject Row(JsonNode? item)
    {
        if (item is not JsonObject issue)
        {
            throw new JsonException("GitHub returned an invalid issue.");
        }

        var number = issue["number"].AsInt() ?? throw new JsonException("GitHub returned an issue without a number.");
        return new JsonObject
        {
            ["number"] = number,
            ["title"] = issue["title"].AsText() ?? "",
            ["state"] = (issue["state"].AsText() ?? throw new JsonException("GitHub returned no issue state.")).ToLowerInvariant(),
            ["labels"] = new JsonArray((issue["labels"] as JsonArray ?? new JsonArray()).Select(Label).ToArray()),
            ["author"] = issue["user"]?["login"].AsText() ?? "",
            ["createdAt"] = issue[CreatedField].AsText() ?? "",
            ["updatedAt"] = issue[UpdatedField].AsText() ?? "",
            ["comments"] = issue["comments"].AsInt() ?? 0,
            ["url"] = issue[WebAddress].AsText() ?? "",
        };
    }

    /// <summary>One of the search issue's labels — its name, and its colour when it has one.</summary>
    static JsonObject Label(JsonNode? label) => new()
    {
        ["name"] = label?["name"].AsText() ?? "",
        ["color"] = label?["color"].AsText(),
    };
}
