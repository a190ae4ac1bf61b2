// A STAND-IN for GitHub's `gh`, not the real program, for machines that can't reach GitHub. It answers
// the subcommands and flags Braneto calls (Braneto.Desktop/GitHub.cs, TodoIssues.cs) over a local store of issues,
// pull requests and runs, so what the app creates or closes is what it lists next. The store is gh.json in
// the folder BRANETO_GH_STORE names (the temp folder's braneto-gh without it). A repository (GH_REPO, else
// the folder's GitHub origin) first seen starts with no labels, issues, pull requests or runs; the store can be
// written beforehand with what a repository holds. Anything else fails, saying so.
using System.Diagnostics;
using System.Globalization;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

const string Login = "braneto-stub";
string[] valued = ["--json", "--jq", "--hostname", "--limit", "--head", "--state", "--base", "--title", "--body", "--label", "--branch", "--job", "-X", "-f"];
string[] switches = ["--draft", "--failed", "--log-failed"];

var words = new List<string>();
var flags = new Dictionary<string, List<string>>();
for (var i = 0; i < args.Length; i++)
{
    if (switches.Contains(args[i])) flags[args[i]] = [];
    else if (valued.Contains(args[i]) && i + 1 < args.Length) (flags.TryGetValue(args[i], out var list) ? list : flags[args[i]] = []).Add(args[++i]);
    else if (args[i].StartsWith('-')) return Fail($"unknown flag: {args[i]}");
    else words.Add(args[i]);
}

FileStream? file = null;
JsonObject? store = null;
try
{
    var code = (Word(0), Word(1)) switch
    {
        ("auth", "token") => Say("gho_braneto_stand_in"),
        ("api", "user") => Out(new JsonObject { ["login"] = Login, ["id"] = 1, ["name"] = "Braneto stand-in" }),
        ("api", "search/issues") => SearchIssues(),
        ("repo", "view") => Out(new JsonObject
        {
            ["name"] = Name().Split('/')[1], ["nameWithOwner"] = Name(), ["url"] = "https://github.com/" + Name(),
            ["defaultBranchRef"] = new JsonObject { ["name"] = "main" }, ["isPrivate"] = false,
        }),
        ("label", "list") => Out(new JsonArray(Repo()["labels"]!.AsArray().Take(Limit(30)).Select(l => l!.DeepClone()).ToArray())),
        ("issue", "create") => CreateIssue(),
        ("issue", "view") => Out(Issue()),
        ("issue", "comment") => Comment(),
        ("issue", "close") => SetState("CLOSED", "Closed"),
        ("issue", "reopen") => SetState("OPEN", "Reopened"),
        ("pr", "list") => Out(new JsonArray(Repo()["pulls"]!.AsArray()
            .Where(p => Flag("--head") is not { } head || (string?)p!["headRefName"] == head)
            .Where(p => (Flag("--state") ?? "open") is "all" || ((string)p!["state"]!).Equals(Flag("--state") ?? "open", StringComparison.OrdinalIgnoreCase))
            .Reverse().Take(Limit(30)).Select(p => p!.DeepClone()).ToArray())),
        ("pr", "create") => CreatePr(),
        ("run", "list") => Out(new JsonArray(Repo()["runs"]!.AsArray()
            .Where(r => Flag("--branch") is not { } branch || (string?)r!["headBranch"] == branch)
            .OrderByDescending(r => (string?)r!["createdAt"], StringComparer.Ordinal).Take(Limit(20)).Select(r => r!.DeepClone()).ToArray())),
        ("run", "view") => ViewRun(),
        ("run", "rerun") => Rerun(),
        _ => Fail("the gh stand-in does not do: gh " + string.Join(' ', args)),
    };
    if (store is not null && code == 0)
    {
        var bytes = Encoding.UTF8.GetBytes(store.ToJsonString());
        file!.SetLength(0);
        file.Write(bytes);
    }
    return code;
}
catch (StubError e) { return Fail(e.Message); }
finally { file?.Dispose(); }

string? Word(int index) => index < words.Count ? words[index] : null;
string? Flag(string name) => flags.TryGetValue(name, out var values) ? values[^1] : null;
int Limit(int usual) => Flag("--limit") is { } limit ? int.Parse(limit, CultureInfo.InvariantCulture) : usual;
string Now() => DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture);
int Say(string text) { Console.WriteLine(text); return 0; }
int Fail(string message) { Console.Error.WriteLine(message); return 1; }

// What --json picks of each row, then what --jq reads of that (a path such as .login only).
int Out(JsonNode node)
{
    if (Flag("--json") is { } fields) node = node is JsonArray rows ? new JsonArray(rows.Select(r => Pick(r!, fields)).ToArray()) : Pick(node, fields);
    if (Flag("--jq") is not { } path) return Say(node.ToJsonString());
    if (!Regex.IsMatch(path, @"^(\.\w+)+$")) throw new StubError("the gh stand-in reads only --jq paths such as .login");
    var at = path.Split('.', StringSplitOptions.RemoveEmptyEntries).Aggregate((JsonNode?)node, (n, key) => n?[key]);
    return Say(at is JsonValue value && value.TryGetValue<string>(out var text) ? text : at?.ToJsonString() ?? "null");
}

JsonObject Pick(JsonNode row, string fields)
{
    var picked = new JsonObject();
    foreach (var field in fields.Split(','))
        picked[field] = row.AsObject().TryGetPropertyValue(field, out var value) ? value?.DeepClone() : throw new StubError($"Unknown JSON field: \"{field}\"");
    return picked;
}

string Name(string? named = null)
{
    named ??= Environment.GetEnvironmentVariable("GH_REPO") is { Length: > 0 } repo ? repo : Origin();
    var match = Regex.Match(named.Trim(), @"^(?:(?:https://|ssh://git@|git@)github\.com[/:])?([\w.-]+)/([\w.-]+?)(?:\.git)?/?$");
    return match.Success ? $"{match.Groups[1].Value}/{match.Groups[2].Value}" : throw new StubError($"expected the \"[HOST/]OWNER/REPO\" format, got \"{named}\"");
}

string Origin()
{
    using var git = Process.Start(new ProcessStartInfo("git", ["remote", "get-url", "origin"]) { RedirectStandardOutput = true, RedirectStandardError = true })!;
    var url = git.StandardOutput.ReadToEnd().Trim();
    git.WaitForExit();
    return git.ExitCode == 0 && Regex.IsMatch(url, @"^(https://|ssh://git@|git@)github\.com[/:]")
        ? url : throw new StubError("none of the git remotes configured for this repository point to a known GitHub host.");
}

JsonObject Repo(string? named = null)
{
    if (store is null)
    {
        var folder = Environment.GetEnvironmentVariable("BRANETO_GH_STORE") is { Length: > 0 } set ? set : Path.Combine(Path.GetTempPath(), "braneto-gh");
        Directory.CreateDirectory(folder);
        for (var tries = 0; file is null; tries++)
        {
            try { file = new FileStream(Path.Combine(folder, "gh.json"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); }
            catch (IOException) when (tries < 500) { Thread.Sleep(20); }
        }
        var bytes = new byte[file.Length];
        file.ReadExactly(bytes);
        store = bytes.Length > 0 ? JsonNode.Parse(bytes)!.AsObject() : new JsonObject { ["repos"] = new JsonObject() };
    }
    var name = Name(named);
    var repos = store["repos"]!.AsObject();
    return (repos[name] ??= new JsonObject
    {
        ["next"] = 1, ["labels"] = new JsonArray(), ["issues"] = new JsonArray(), ["pulls"] = new JsonArray(), ["runs"] = new JsonArray(),
    }).AsObject();
}

int Next(JsonObject repo)
{
    var number = (int)repo["next"]!;
    repo["next"] = number + 1;
    return number;
}

int SearchIssues()
{
    var query = (flags.GetValueOrDefault("-f") ?? []).Select(f => f.Split('=', 2)).ToDictionary(f => f[0], f => f.Length > 1 ? f[1] : "");
    var terms = query.GetValueOrDefault("q", "").Split(' ', StringSplitOptions.RemoveEmptyEntries);
    var repo = Repo(terms.FirstOrDefault(t => t.StartsWith("repo:"))?[5..] ?? throw new StubError("the search names no repo:"));
    var state = terms.FirstOrDefault(t => t is "is:open" or "is:closed")?[3..];
    var text = terms.Where(t => !t.Contains(':')).ToList();
    var found = repo["issues"]!.AsArray().Select(i => i!.AsObject())
        .Where(i => state is null || ((string)i["state"]!).Equals(state, StringComparison.OrdinalIgnoreCase))
        .Where(i => text.All(t => $"{i["number"]} {i["title"]} {i["body"]}".Contains(t, StringComparison.OrdinalIgnoreCase)))
        .OrderByDescending(i => (int)i["number"]!).ToList();
    int perPage = int.Parse(query.GetValueOrDefault("per_page", "30"), CultureInfo.InvariantCulture), page = int.Parse(query.GetValueOrDefault("page", "1"), CultureInfo.InvariantCulture);
    return Out(new JsonObject
    {
        ["total_count"] = found.Count, ["incomplete_results"] = false,
        ["items"] = new JsonArray(found.Skip((page - 1) * perPage).Take(perPage).Select(i => (JsonNode)new JsonObject
        {
            ["number"] = i["number"]!.DeepClone(), ["title"] = i["title"]!.DeepClone(), ["body"] = i["body"]!.DeepClone(),
            ["state"] = ((string)i["state"]!).ToLowerInvariant(), ["labels"] = i["labels"]!.DeepClone(), ["user"] = i["author"]!.DeepClone(),
            ["created_at"] = i["createdAt"]!.DeepClone(), ["updated_at"] = i["updatedAt"]!.DeepClone(),
            ["comments"] = i["comments"]!.AsArray().Count, ["html_url"] = i["url"]!.DeepClone(),
        }).ToArray()),
    });
}

JsonObject Issue()
{
    var number = int.TryParse(Word(2)?.TrimStart('#'), out var n) ? n : throw new StubError("an issue number is needed");
    return Repo()["issues"]!.AsArray().Select(i => i!.AsObject()).FirstOrDefault(i => (int)i["number"]! == number)
        ?? throw new StubError($"GraphQL: Could not resolve to an issue or pull request with the number of {number}. (repository.issue)");
}

int CreateIssue()
{
    var repo = Repo();
    var title = Flag("--title") is { Length: > 0 } t ? t : throw new StubError("title can't be blank");
    var labels = (flags.GetValueOrDefault("--label") ?? []).Select(name => repo["labels"]!.AsArray().FirstOrDefault(l => (string?)l!["name"] == name)?.DeepClone()
        ?? throw new StubError($"could not add label: '{name}' not found")).ToArray();
    var number = Next(repo);
    var url = $"https://github.com/{Name()}/issues/{number}";
    repo["issues"]!.AsArray().Add(new JsonObject
    {
        ["number"] = number, ["title"] = title, ["body"] = Flag("--body") ?? "", ["state"] = "OPEN", ["labels"] = new JsonArray(labels),
        ["author"] = new JsonObject { ["login"] = Login }, ["createdAt"] = Now(), ["updatedAt"] = Now(), ["url"] = url, ["comments"] = new JsonArray(),
    });
    Console.Error.WriteLine($"\nCreating issue in {Name()}\n");
    return Say(url);
}

int Comment()
{
    var issue = Issue();
    var body = Flag("--body") is { Length: > 0 } b ? b : throw new StubError("body can't be blank");
    issue["comments"]!.AsArray().Add(new JsonObject { ["author"] = new JsonObject { ["login"] = Login }, ["body"] = body, ["createdAt"] = Now() });
    issue["updatedAt"] = Now();
    return Say($"{issue["url"]}#issuecomment-{issue["comments"]!.AsArray().Count}");
}

int SetState(string state, string done)
{
    var issue = Issue();
    if ((string)issue["state"]! == state) { Console.Error.WriteLine($"! Issue {Name()}#{issue["number"]} ({issue["title"]}) is already {state.ToLowerInvariant()}"); return 0; }
    issue["state"] = state;
    issue["updatedAt"] = Now();
    Console.Error.WriteLine($"✓ {done} issue {Name()}#{issue["number"]} ({issue["title"]})");
    return 0;
}

int CreatePr()
{
    var repo = Repo();
    string Required(string flag) => Flag(flag) is { Length: > 0 } value ? value : throw new StubError($"{flag} is required when not running interactively");
    var (head, baseRef, title) = (Required("--head"), Required("--base"), Required("--title"));
    if (repo["pulls"]!.AsArray().FirstOrDefault(p => (string?)p!["headRefName"] == head && (string?)p["baseRefName"] == baseRef && (string?)p["state"] == "OPEN") is { } open)
        throw new StubError($"a pull request for branch \"{head}\" into branch \"{baseRef}\" already exists:\n{open["url"]}");
    var number = Next(repo);
    var url = $"https://github.com/{Name()}/pull/{number}";
    repo["pulls"]!.AsArray().Add(new JsonObject
    {
        ["number"] = number, ["title"] = title, ["body"] = Flag("--body") ?? "", ["state"] = "OPEN", ["isDraft"] = flags.ContainsKey("--draft"),
        ["baseRefName"] = baseRef, ["headRefName"] = head, ["url"] = url, ["createdAt"] = Now(), ["author"] = new JsonObject { ["login"] = Login },
    });
    return Say(url);
}

JsonObject FindRun()
{
    var id = long.TryParse(Word(2), out var n) ? n : throw new StubError("a run id is needed");
    return Repo()["runs"]!.AsArray().Select(r => r!.AsObject()).FirstOrDefault(r => (long)r["databaseId"]! == id)
        ?? throw new StubError($"HTTP 404: Not Found (https://api.github.com/repos/{Name()}/actions/runs/{id})");
}

int ViewRun()
{
    var run = FindRun();
    if (!flags.ContainsKey("--log-failed"))
    {
        var shown = run.DeepClone().AsObject();
        foreach (var each in shown["jobs"]!.AsArray()) each!.AsObject().Remove("log");
        return Out(shown);
    }
    if ((string?)run["status"] != "completed") throw new StubError($"run {run["databaseId"]} is still in progress; logs will be available when it is complete");
    var jobs = run["jobs"]!.AsArray().Select(j => j!.AsObject()).Where(j => (string?)j["conclusion"] == "failure").ToList();
    if (Flag("--job") is { } job) jobs = run["jobs"]!.AsArray().Select(j => j!.AsObject()).Where(j => ((long)j["databaseId"]!).ToString(CultureInfo.InvariantCulture) == job).ToList();
    return Say(string.Join('\n', jobs.Select(j => (string?)j["log"]).Where(l => !string.IsNullOrEmpty(l))));
}

int Rerun()
{
    var run = FindRun();
    if ((string?)run["conclusion"] != "failure") throw new StubError($"run {run["databaseId"]} has no failed jobs to rerun");
    foreach (var job in run["jobs"]!.AsArray().Where(j => (string?)j!["conclusion"] == "failure"))
    {
        job!["status"] = "queued";
        job["conclusion"] = "";
    }
    run["status"] = "queued";
    run["conclusion"] = "";
    Console.Error.WriteLine($"✓ Requested rerun (failed jobs) of run {run["databaseId"]}");
    return 0;
}

sealed class StubError(string message) : Exception(message);
