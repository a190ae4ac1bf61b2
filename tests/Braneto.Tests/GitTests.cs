using System.Globalization;
using System.Diagnostics;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Braneto.Tests;

public class GitTests
{
    // The gh stand-in (stubs/gh, built beside the tests) goes first on PATH, its store in a folder of this test process.
    static GitTests()
    {
        Environment.SetEnvironmentVariable("PATH", AppContext.BaseDirectory + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
        Environment.SetEnvironmentVariable("BRANETO_GH_STORE", Path.Combine(Path.GetTempPath(), "braneto-gh-tests-" + Environment.ProcessId));
    }

    private readonly TestPlatform _platform = new();
    private readonly Braneto.Desktop.Services.PageHost _host;
    private readonly string _repo = Repository();

    public GitTests() => _host = _platform.Start();

    private static string Git(string folder, params string[] args)
    {
        var start = new ProcessStartInfo("git", args) { WorkingDirectory = folder, RedirectStandardOutput = true, RedirectStandardError = true };
        using var git = Process.Start(start)!;
        var output = git.StandardOutput.ReadToEndAsync();
        var error = git.StandardError.ReadToEnd();
        git.WaitForExit();
        Assert.True(git.ExitCode == 0, $"git {string.Join(' ', args)}: {error}");
        return output.Result.Trim();
    }

    private static string Repository(string origin = "")
    {
        var folder = Directory.CreateTempSubdirectory("braneto-git-").FullName;
        Git(folder, "init", "-q", "-b", "main");
        Git(folder, "config", "user.name", "Test");
        Git(folder, "config", "user.email", "test@example.com");
        File.WriteAllText(Path.Combine(folder, "a.txt"), "one\ntwo\n");
        Git(folder, "add", "a.txt");
        Git(folder, "commit", "-q", "-m", "first");
        if (origin.Length > 0) Git(folder, "remote", "add", "origin", origin);
        return folder;
    }

    private static string OnGitHub(string repo)
    {
        Git(repo, "remote", "add", "origin", $"https://github.com/braneto-tests/{Path.GetFileName(repo)}.git");
        var folder = Environment.GetEnvironmentVariable("BRANETO_GH_STORE")!;
        Directory.CreateDirectory(folder);
        while (true)
        {
            try
            {
                using var file = new FileStream(Path.Combine(folder, "gh.json"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
                var store = file.Length > 0 ? JsonNode.Parse(file)!.AsObject() : new JsonObject { ["repos"] = new JsonObject() };
                store["repos"]![$"braneto-tests/{Path.GetFileName(repo)}"] = Seed($"braneto-tests/{Path.GetFileName(repo)}");
                file.SetLength(0);
                file.Write(System.Text.Encoding.UTF8.GetBytes(store.ToJsonString()));
                return repo;
            }
            catch (IOException) { Thread.Sleep(20); }
        }
    }

    // What the gh stand-in holds for a repository of the tests: two labels, issue #1, and two CI runs on main,
    // 1000 a success and 1001 whose job "build" failed at "Run tests".
    private static JsonObject Seed(string name)
    {
        var url = "https://github.com/" + name;
        string At(int minutesAgo) => DateTime.UtcNow.AddMinutes(-minutesAgo).ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture);
        JsonObject Label(string label, string color) => new() { ["name"] = label, ["color"] = color, ["description"] = "" };
        JsonObject Step(int number, string step, string conclusion) => new() { ["name"] = step, ["number"] = number, ["status"] = "completed", ["conclusion"] = conclusion };
        JsonObject Job(long run, long id, string conclusion, string log) => new()
        {
            ["databaseId"] = id, ["name"] = "build", ["status"] = "completed", ["conclusion"] = conclusion, ["url"] = $"{url}/actions/runs/{run}/job/{id}",
            ["steps"] = new JsonArray(Step(1, "Set up job", "success"), Step(2, "Run tests", conclusion)), ["log"] = log,
        };
        JsonObject Run(long id, string title, string conclusion, int ago) => new()
        {
            ["databaseId"] = id, ["workflowName"] = "CI", ["displayTitle"] = title, ["status"] = "completed", ["conclusion"] = conclusion,
            ["event"] = "push", ["headBranch"] = "main", ["headSha"] = new string('a', 40), ["url"] = $"{url}/actions/runs/{id}", ["createdAt"] = At(ago),
            ["jobs"] = new JsonArray(Job(id, id + 1000, conclusion, conclusion == "failure" ? "build\tRun tests\tFAIL: the example test\nbuild\tRun tests\tError: Process completed with exit code 1." : "")),
        };
        return new JsonObject
        {
            ["next"] = 2,
            ["labels"] = new JsonArray(Label("bug", "d73a4a"), Label("enhancement", "a2eeef")),
            ["issues"] = new JsonArray(new JsonObject
            {
                ["number"] = 1, ["title"] = "An example issue", ["body"] = "Seeded by the gh stand-in.", ["state"] = "OPEN",
                ["labels"] = new JsonArray(Label("bug", "d73a4a")), ["author"] = new JsonObject { ["login"] = "braneto-stub" },
                ["createdAt"] = At(60), ["updatedAt"] = At(60), ["url"] = url + "/issues/1", ["comments"] = new JsonArray(),
            }),
            ["pulls"] = new JsonArray(),
            ["runs"] = new JsonArray(Run(1000, "Add the example", "success", 30), Run(1001, "Break the example", "failure", 20)),
        };
    }

    private void Write(string name, string text) => File.WriteAllText(Path.Combine(_repo, name), text);

    private JsonElement Ask(string reply, string type, object fields)
    {
        var message = JsonSerializer.SerializeToNode(fields)!.AsObject();
        var id = Guid.NewGuid().ToString("N");
        message["type"] = type;
        message["requestId"] = id;
        _host.OnMessage(TestPlatform.Message(message), null);
        return _platform.WaitFor(reply, m => m.TryGetProperty("requestId", out var r) && r.GetString() == id);
    }

    /// <summary>A Git View request's data; an error fails the test.</summary>
    private JsonElement View(string type, object fields)
    {
        var answer = Ask("gitview:result", type, fields);
        Assert.True(answer.GetProperty("error").ValueKind == JsonValueKind.Null, answer.ToString());
        return answer.GetProperty("data");
    }

    private JsonElement GitHub(string type, object fields)
    {
        var answer = Ask("github:reply", type, fields);
        Assert.True(answer.GetProperty("message").ValueKind == JsonValueKind.Null, answer.ToString());
        return answer.GetProperty("result");
    }

    private static string[] Paths(JsonElement files) => [.. files.EnumerateArray().Select(f => f.GetProperty("path").GetString()!)];

    [Fact]
    public void Git_status_marks_a_repository_folder()
    {
        _host.OnMessage(TestPlatform.Message(new { type = "git:status", folders = new[] { _repo }, force = true }), null);
        var state = _platform.WaitFor("git:status", m => m.GetProperty("states").EnumerateArray().Any(s => s.GetProperty("folder").GetString() == _repo))
            .GetProperty("states").EnumerateArray().Single(s => s.GetProperty("folder").GetString() == _repo).GetProperty("state");
        Assert.Equal("main", state.GetProperty("branch").GetString());
        Assert.EndsWith(" first", state.GetProperty("lastCommit").GetString());
    }

    [Fact]
    public void Status_lists_a_changed_and_an_untracked_file()
    {
        Write("a.txt", "one\nTWO\n");
        Write("new.txt", "new\n");
        var status = View("gitview:status", new { folder = Path.Combine(_repo, ".") });
        Assert.Equal(["a.txt"], Paths(status.GetProperty("unstaged")));
        Assert.Equal(["new.txt"], Paths(status.GetProperty("untracked")));
    }

    [Fact]
    public void Diff_shows_the_change()
    {
        Write("a.txt", "one\nTWO\n");
        var diff = View("gitview:diff", new { root = _repo, path = "a.txt", side = "unstaged" });
        Assert.Equal("one\ntwo\n", diff.GetProperty("before").GetString());
        Assert.Equal("one\nTWO\n", diff.GetProperty("after").GetString());
        Assert.Equal((1, 1), (diff.GetProperty("added").GetInt32(), diff.GetProperty("removed").GetInt32()));
    }

    [Fact]
    public void Act_stages_unstages_and_discards()
    {
        Write("a.txt", "changed\n");
        View("gitview:act", new { root = _repo, action = "stage", path = "a.txt" });
        Assert.Equal("M  a.txt", Git(_repo, "status", "--short"));
        View("gitview:act", new { root = _repo, action = "unstage", path = "a.txt" });
        Assert.Equal("M a.txt", Git(_repo, "status", "--short"));
        View("gitview:act", new { root = _repo, action = "discard", path = "a.txt" });
        Assert.Equal("one\ntwo\n", File.ReadAllText(Path.Combine(_repo, "a.txt")));
    }

    [Fact]
    public void Stage_lines_stages_one_line_of_two()
    {
        Write("a.txt", "one\ntwo\nthree\nfour\n");
        View("gitview:diff", new { root = _repo, path = "a.txt", side = "unstaged" });
        View("gitview:stageLines", new { root = _repo, path = "a.txt", side = "unstaged", action = "stage", removed = Array.Empty<int>(), added = new[] { 3 } });
        Assert.Equal("one\ntwo\nthree", Git(_repo, "show", ":a.txt"));
        Assert.Equal("one\ntwo\nthree\nfour\n", File.ReadAllText(Path.Combine(_repo, "a.txt")));
    }

    [Fact]
    public void A_commit_made_shows_in_the_log_and_in_its_detail()
    {
        Write("b.txt", "bee\n");
        var hash = View("gitview:commitCreate", new { root = _repo, message = "add bee", all = true }).GetProperty("hash").GetString();
        var top = View("gitview:log", new { root = _repo }).EnumerateArray().First();
        Assert.Equal((hash, "add bee"), (top.GetProperty("hash").GetString(), top.GetProperty("subject").GetString()));
        var detail = View("gitview:commit", new { root = _repo, hash });
        Assert.Equal("add bee", detail.GetProperty("message").GetString()!.Trim());
        Assert.Equal(["b.txt"], Paths(detail.GetProperty("files")));
    }

    [Fact]
    public void Undo_commit_puts_the_last_commit_back_in_the_index()
    {
        var first = Git(_repo, "rev-parse", "HEAD");
        Write("b.txt", "bee\n");
        Git(_repo, "add", "b.txt");
        Git(_repo, "commit", "-q", "-m", "add bee");
        View("gitview:undoCommit", new { root = _repo });
        Assert.Equal(first, Git(_repo, "rev-parse", "HEAD"));
        Assert.Equal("A  b.txt", Git(_repo, "status", "--short"));
    }

    [Fact]
    public void Search_and_code_search_find_a_commit()
    {
        Write("b.txt", "a needle here\n");
        Git(_repo, "add", "b.txt");
        Git(_repo, "commit", "-q", "-m", "thread the needle");
        var found = View("gitview:search", new { root = _repo, query = "needle" });
        Assert.Contains(found.GetProperty("commits").EnumerateArray(), c => c.GetProperty("commit").GetProperty("subject").GetString() == "thread the needle");
        var code = View("gitview:searchCode", new { root = _repo, query = "needle" });
        Assert.Contains(code.GetProperty("commits").EnumerateArray(), c => c.GetProperty("lines").EnumerateArray().Any(l => l.GetProperty("text").GetString() == "a needle here"));

        // Parentheses and the other extended-regex characters are searched as they are written.
        Write("c.txt", "call(needle)\n");
        Git(_repo, "add", "c.txt");
        Git(_repo, "commit", "-q", "-m", "call it");
        var call = View("gitview:searchCode", new { root = _repo, query = "call(" });
        Assert.Contains(call.GetProperty("commits").EnumerateArray(), c => c.GetProperty("lines").EnumerateArray().Any(l => l.GetProperty("text").GetString() == "call(needle)"));
    }

    [Fact]
    public void Branches_lists_and_a_new_branch_switches()
    {
        Assert.Equal(["main"], View("gitview:branches", new { root = _repo }).EnumerateArray().Select(b => b.GetProperty("name").GetString()));
        View("gitview:act", new { root = _repo, action = "new-branch", @ref = "feature" });
        var current = View("gitview:branches", new { root = _repo }).EnumerateArray().Single(b => b.GetProperty("current").GetBoolean());
        Assert.Equal("feature", current.GetProperty("name").GetString());
        View("gitview:act", new { root = _repo, action = "switch", @ref = "refs/heads/main" });
        Assert.Equal("main", Git(_repo, "branch", "--show-current"));
    }

    [Fact]
    public void A_snapshot_brings_back_a_discarded_change()
    {
        Write("a.txt", "kept\n");
        View("gitview:snapshot", new { root = _repo, reason = "manual" });
        Git(_repo, "checkout", "--", "a.txt");
        var id = View("gitview:snapshots", new { root = _repo }).EnumerateArray().First().GetProperty("id").GetString();
        View("gitview:snapshotRestore", new { root = _repo, id, paths = new[] { "a.txt" } });
        Assert.Equal("kept\n", File.ReadAllText(Path.Combine(_repo, "a.txt")));
    }

    [Fact]
    public void Push_to_a_bare_remote_and_push_info_says_so()
    {
        var bare = Directory.CreateTempSubdirectory("braneto-bare-").FullName;
        Git(bare, "init", "-q", "--bare");
        Git(_repo, "remote", "add", "origin", bare);
        Git(_repo, "commit", "-q", "--allow-empty", "-m", "second");
        var before = View("gitview:pushInfo", new { root = _repo });
        Assert.True(before.GetProperty("newBranch").GetBoolean());
        Assert.Equal(2, before.GetProperty("commits").GetArrayLength());
        View("gitview:push", new { root = _repo });
        Assert.Equal(Git(_repo, "rev-parse", "HEAD"), Git(bare, "rev-parse", "main"));
        var after = View("gitview:pushInfo", new { root = _repo });
        Assert.Equal("origin/main", after.GetProperty("upstream").GetString());
        Assert.Empty(after.GetProperty("commits").EnumerateArray());
        Assert.Equal("This commit is already on a remote branch.", Ask("gitview:result", "gitview:undoCommit", new { root = _repo }).GetProperty("error").GetString());
    }

    [Fact]
    public void A_merged_branch_is_a_prune_candidate_and_is_pruned()
    {
        Git(_repo, "branch", "done");
        var candidates = View("gitview:pruneCandidates", new { root = _repo });
        Assert.Equal("main", candidates.GetProperty("base").GetString());
        var done = Assert.Single(candidates.GetProperty("branches").EnumerateArray());
        Assert.Equal(("done", "merged"), (done.GetProperty("name").GetString(), done.GetProperty("reasons")[0].GetString()));
        Assert.Equal("A selected branch is no longer a cleanup candidate.",
            Ask("gitview:result", "gitview:pruneBranches", new { root = _repo, branches = new[] { "done", "main" } }).GetProperty("error").GetString());
        View("gitview:pruneBranches", new { root = _repo, branches = new[] { "done" } });
        Assert.Equal("main", Git(_repo, "branch", "--format=%(refname:short)"));
    }

    [Fact]
    public void Worktrees_lists_the_main_and_a_linked_worktree()
    {
        var linked = Path.Combine(Directory.CreateTempSubdirectory().FullName, "linked");
        Git(_repo, "worktree", "add", "-q", "-b", "side", linked);
        var trees = View("gitview:worktrees", new { root = _repo }).EnumerateArray().ToList();
        Assert.Equal([(_repo, "main", true), (linked, "side", false)],
            trees.Select(t => (t.GetProperty("path").GetString(), t.GetProperty("branch").GetString(), t.GetProperty("main").GetBoolean())));
    }

    [Fact]
    public void A_folder_that_is_no_repository_answers_an_error()
    {
        var folder = Directory.CreateTempSubdirectory().FullName;
        Assert.Equal("Not in a git repository.", Ask("gitview:result", "gitview:status", new { folder }).GetProperty("error").GetString());
        Assert.Equal("Not in a git repository.", Ask("gitview:result", "gitview:log", new { root = folder }).GetProperty("error").GetString());
        var worktree = Ask("worktree:reply", "worktree:create", new { folder, branch = "side", @base = "main" });
        Assert.StartsWith("fatal: not a git repository", worktree.GetProperty("error").GetString());
    }

    [Fact]
    public void A_worktree_is_created_with_its_setup_files_reports_its_branch_and_goes_with_it()
    {
        Write(".gitignore", ".env\n");
        Git(_repo, "add", ".gitignore");
        Git(_repo, "commit", "-q", "-m", "ignore .env");
        Write(".env", "SECRET=1\n");
        var branch = "wt-" + Path.GetFileName(_repo)[^6..];
        var made = Ask("worktree:reply", "worktree:create", new { folder = _repo, branch, @base = "main" });
        Assert.True(made.GetProperty("ok").GetBoolean(), made.ToString());
        var path = made.GetProperty("path").GetString()!;
        Assert.Equal([".env"], made.GetProperty("copied").EnumerateArray().Select(c => c.GetString()));
        Assert.Equal("SECRET=1\n", File.ReadAllText(Path.Combine(path, ".env")));

        var state = Ask("worktree:reply", "worktree:status", new { repo = _repo, path, branch }).GetProperty("status");
        Assert.True(state.GetProperty("exists").GetBoolean() && state.GetProperty("checkedOut").GetBoolean());

        Assert.True(Ask("worktree:reply", "worktree:remove", new { repo = _repo, path, branch, deleteBranch = true }).GetProperty("ok").GetBoolean());
        Assert.False(Directory.Exists(path));
        Assert.Equal("main", Git(_repo, "branch", "--format=%(refname:short)"));
    }

    [Fact]
    public void GitHub_status_names_the_repository_and_the_signed_in_login()
    {
        var status = GitHub("github:status", new { root = OnGitHub(_repo) });
        Assert.True(status.GetProperty("available").GetBoolean());
        Assert.Equal("braneto-tests/" + Path.GetFileName(_repo), status.GetProperty("repo").GetString());
        Assert.Equal(("main", "braneto-stub"), (status.GetProperty("defaultBranch").GetString(), status.GetProperty("login").GetString()));
    }

    [Fact]
    public void GitHub_issues_lists_the_open_issues()
    {
        var page = GitHub("github:issues", new { root = OnGitHub(_repo), state = "open", page = 1 });
        var issue = Assert.Single(page.GetProperty("issues").EnumerateArray());
        Assert.Equal((1, "open", "bug"), (issue.GetProperty("number").GetInt32(), issue.GetProperty("state").GetString(), issue.GetProperty("labels")[0].GetProperty("name").GetString()));
        Assert.Empty(GitHub("github:issues", new { root = _repo, state = "open", search = "nothing like it", page = 1 }).GetProperty("issues").EnumerateArray());
    }

    [Fact]
    public void GitHub_issue_shows_one_issue()
    {
        var issue = GitHub("github:issue", new { root = OnGitHub(_repo), number = 1 });
        Assert.Equal(("An example issue", "open", "braneto-stub"), (issue.GetProperty("title").GetString(), issue.GetProperty("state").GetString(), issue.GetProperty("author").GetString()));
    }

    [Fact]
    public void GitHub_issue_act_comments_closes_and_reopens()
    {
        OnGitHub(_repo);
        GitHub("github:issueAct", new { root = _repo, number = 1, action = "comment", body = "Looked at it." });
        GitHub("github:issueAct", new { root = _repo, number = 1, action = "close" });
        var closed = GitHub("github:issue", new { root = _repo, number = 1 });
        Assert.Equal("closed", closed.GetProperty("state").GetString());
        Assert.Equal("Looked at it.", closed.GetProperty("comments")[0].GetProperty("body").GetString());
        Assert.Empty(GitHub("github:issues", new { root = _repo, state = "open", page = 1 }).GetProperty("issues").EnumerateArray());
        GitHub("github:issueAct", new { root = _repo, number = 1, action = "reopen" });
        Assert.Equal("open", GitHub("github:issue", new { root = _repo, number = 1 }).GetProperty("state").GetString());
    }

    [Fact]
    public void GitHub_pr_for_finds_the_pull_request_of_a_branch()
    {
        OnGitHub(_repo);
        Assert.Equal(JsonValueKind.Null, GitHub("github:prFor", new { root = _repo, branch = "feature" }).ValueKind);
        GitHub("github:prCreate", new { root = _repo, @base = "main", head = "feature", title = "A feature" });
        var pr = GitHub("github:prFor", new { root = _repo, branch = "feature" });
        Assert.Equal((2, "OPEN"), (pr.GetProperty("number").GetInt32(), pr.GetProperty("state").GetString()));
    }

    [Fact]
    public void GitHub_pr_create_opens_one_pull_request_per_branch()
    {
        OnGitHub(_repo);
        var pr = GitHub("github:prCreate", new { root = _repo, @base = "main", head = "feature", title = "A feature", body = "Why.", draft = true });
        Assert.Equal($"https://github.com/braneto-tests/{Path.GetFileName(_repo)}/pull/2", pr.GetProperty("url").GetString());
        var again = Ask("github:reply", "github:prCreate", new { root = _repo, @base = "main", head = "feature", title = "Again" });
        Assert.StartsWith("a pull request for branch \"feature\" into branch \"main\" already exists", again.GetProperty("message").GetString());
    }

    [Fact]
    public void GitHub_runs_lists_the_runs_newest_first()
    {
        var runs = GitHub("github:runs", new { root = OnGitHub(_repo), branch = "main" }).EnumerateArray().ToList();
        Assert.Equal([(1001L, "failure"), (1000L, "success")], runs.Select(r => (r.GetProperty("id").GetInt64(), r.GetProperty("conclusion").GetString())));
    }

    [Fact]
    public void GitHub_run_jobs_names_the_failed_step()
    {
        var job = Assert.Single(GitHub("github:runJobs", new { root = OnGitHub(_repo), runId = 1001 }).EnumerateArray());
        Assert.Equal(("build", "failure", "Run tests"), (job.GetProperty("name").GetString(), job.GetProperty("conclusion").GetString(), job.GetProperty("failedStep").GetString()));
    }

    [Fact]
    public void GitHub_failed_log_shows_the_failed_steps_output()
    {
        var log = GitHub("github:failedLog", new { root = OnGitHub(_repo), runId = 1001 });
        Assert.Contains("FAIL: the example test", log.GetProperty("text").GetString());
        Assert.EndsWith("/actions/runs/1001", log.GetProperty("url").GetString());
        Assert.False(log.GetProperty("truncated").GetBoolean());
    }

    [Fact]
    public void GitHub_rerun_failed_queues_the_run_again()
    {
        GitHub("github:rerunFailed", new { root = OnGitHub(_repo), runId = 1001 });
        var run = GitHub("github:runs", new { root = _repo }).EnumerateArray().Single(r => r.GetProperty("id").GetInt64() == 1001);
        Assert.Equal(("queued", JsonValueKind.Null), (run.GetProperty("status").GetString(), run.GetProperty("conclusion").ValueKind));
    }

    [Fact]
    public void GitHub_is_not_asked_about_a_repository_whose_origin_is_elsewhere()
    {
        Git(_repo, "remote", "add", "origin", "https://gitlab.com/braneto-tests/elsewhere.git");
        Assert.Equal("notGitHub", GitHub("github:status", new { root = _repo }).GetProperty("reason").GetString());
        Assert.Equal("This repository's origin is not on GitHub.", Ask("github:reply", "github:issue", new { root = _repo, number = 1 }).GetProperty("message").GetString());
    }

    [Fact]
    public void Todo_repo_check_tells_a_github_clone_from_another()
    {
        var local = Repository(origin: _repo);
        _host.OnMessage(TestPlatform.Message(new { type = "todo:repoCheck", folder = OnGitHub(_repo) }), null);
        _host.OnMessage(TestPlatform.Message(new { type = "todo:repoCheck", folder = local }), null);
        Assert.True(_platform.WaitFor("todo:repoChecked", m => m.GetProperty("folder").GetString() == _repo).GetProperty("onGitHub").GetBoolean());
        Assert.False(_platform.WaitFor("todo:repoChecked", m => m.GetProperty("folder").GetString() == local).GetProperty("onGitHub").GetBoolean());
    }

    [Fact]
    public void Todo_issue_info_names_the_repository_and_its_labels()
    {
        var info = Ask("todo:issueInfo", "todo:issueInfo", new { folder = OnGitHub(_repo) });
        Assert.Equal("braneto-tests/" + Path.GetFileName(_repo), info.GetProperty("repo").GetString());
        Assert.Equal(["bug", "enhancement"], info.GetProperty("labels").EnumerateArray().Select(l => l.GetString()));
    }

    [Fact]
    public void Todo_issue_create_makes_an_issue_the_pane_then_lists()
    {
        OnGitHub(_repo);
        var created = Ask("todo:issueCreated", "todo:issueCreate", new { folder = _repo, title = "Write the docs", body = "All of them.", labels = new[] { "enhancement" } });
        Assert.Equal(2, created.GetProperty("number").GetInt32());
        var listed = GitHub("github:issues", new { root = _repo, state = "open", search = "docs", page = 1 }).GetProperty("issues");
        Assert.Equal((2, "enhancement"), (listed[0].GetProperty("number").GetInt32(), listed[0].GetProperty("labels")[0].GetProperty("name").GetString()));
        var refused = Ask("todo:issueCreated", "todo:issueCreate", new { folder = _repo, title = "T", body = "", labels = new[] { "nope" } });
        Assert.Equal("could not add label: 'nope' not found", refused.GetProperty("error").GetString());
    }

    [Fact]
    public void Repo_snippets_reads_the_snippets_and_the_vs_code_tasks()
    {
        Directory.CreateDirectory(Path.Combine(_repo, ".braneto"));
        Directory.CreateDirectory(Path.Combine(_repo, ".vscode"));
        Write(".braneto/snippets.yml", "snippets:\n  - name: test\n    command: dotnet test\n");
        Write(".vscode/tasks.json", """{ "version": "2.0.0", "tasks": [ { "label": "build", "type": "shell", "command": "make" } ] }""");
        var found = Ask("reposnippets:found", "reposnippets:get", new { folder = _repo });
        Assert.Equal(_repo, found.GetProperty("root").GetString());
        Assert.Equal(("test", "dotnet test"), (found.GetProperty("snippets")[0].GetProperty("name").GetString(), found.GetProperty("snippets")[0].GetProperty("command").GetString()));
        Assert.Equal(("build", "make"), (found.GetProperty("tasks")[0].GetProperty("label").GetString(), found.GetProperty("tasks")[0].GetProperty("command").GetString()));
    }

    [Fact]
    public void Repo_snippets_save_writes_what_get_reads_back()
    {
        var saved = Ask("reposnippets:saved", "reposnippets:save", new { root = _repo, snippets = new[] { new { name = "hi", command = "echo hi" } }, onlyMe = true });
        Assert.Equal(JsonValueKind.Null, saved.GetProperty("error").ValueKind);
        var found = Ask("reposnippets:found", "reposnippets:get", new { folder = _repo });
        Assert.Equal("echo hi", found.GetProperty("snippets")[0].GetProperty("command").GetString());
        Assert.True(found.GetProperty("onlyMe").GetBoolean());
        Assert.Equal("", Git(_repo, "status", "--short"));
    }

    [Fact]
    public void A_change_to_the_snippets_file_tells_the_page()
    {
        Directory.CreateDirectory(Path.Combine(_repo, ".braneto"));
        Write(".braneto/snippets.yml", "snippets:\n  - name: a\n    command: b\n");
        // The folder is watched just after the first answer; the second comes after that.
        Ask("reposnippets:found", "reposnippets:get", new { folder = _repo });
        Ask("reposnippets:found", "reposnippets:get", new { folder = _repo });
        Write(".braneto/snippets.yml", "snippets:\n  - name: a\n    command: c\n");
        _platform.WaitFor("reposnippets:changed", m => m.GetProperty("root").GetString() == _repo);
    }
}
