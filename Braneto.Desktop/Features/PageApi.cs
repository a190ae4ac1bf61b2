/*
 * Answers API requests from scripts and agents, either directly (window, settings, history) or by
 * a round trip to the web page. A page call gets a fresh request id and a completion source in
 * _calls. The ApiResult handler set up by Register completes it when the page replies, and
 * AskPageAsync waits with a timeout chosen per method. Requests that would type, schedule or run a
 * command are refused first unless input is allowed. Activating open requests that arrive before
 * PageReady are queued and replayed once the page is ready, after any start-folder open.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.Json.Nodes;
using Braneto.Desktop.Messaging;
using static Braneto.Desktop.Messaging.FromPage;
using static Braneto.Desktop.Messaging.ToPage;
using Braneto.Desktop.Platform;
using Braneto.Desktop.Security;
using Braneto.Desktop.Services;
using Braneto.Shared;

namespace Braneto.Desktop.Features;

internal sealed class PageApi(
	PageChannel page,
	ISettingsStore settings,
	IAppWindow window,
	Vault vault,
	CommandHistory commands) : IMessageHandler
{
	/// <summary>
	/// Pending page calls by request id. Either the reply handler or AskPageAsync's finally removes
	/// each one, so a reply arriving after a timeout finds nothing and is dropped.
	/// </summary>
	private readonly ConcurrentDictionary<string, TaskCompletionSource<ApiResult>> _calls = new();
	private volatile bool _pageReady;
	private readonly ConcurrentQueue<JsonObject> _early = new();

	public void Register(MessageRouter router) =>
		router.On<ApiResult>(m =>
		{
			// Replies with no request id, or for a call no longer pending, are ignored.
			if (m.RequestId is { } id && _calls.TryRemove(id, out var tcs))
				tcs.TrySetResult(m);
		});

	public void PageReady()
	{
		// This is set before the queue is drained, so replayed opens take the page path instead of
		// being queued again.
		_pageReady = true;
		if (window.StartFolder is { } folder)
			HandleAsync(new JsonObject { ["api"] = "open", ["cwd"] = folder, ["reuse"] = true });
		while (_early.TryDequeue(out var request))
			HandleAsync(request);
	}

	public async Task<JsonObject> HandleAsync(JsonObject request)
	{
		var method = request["api"]!.ToString();
		// Only a JSON true counts; a string "true" or the number 1 does not activate.
		var activate = request["activate"]?.GetValueKind() == JsonValueKind.True;
		// The permission check comes before the switch, so queued opens have already passed it.
		var blocked = SwitchedOff(method, request, settings.Current.Agents.ApiAllowInput);
		if (blocked is not null)
			return Fail(blocked);
		switch (method)
		{
			case "activate":
				window.BringToFront();
				return Ok(null);
			// This case must stay above the PageMethods case, because "open" is also listed there.
			case "open" when activate && !_pageReady:
				_early.Enqueue(request);
				window.BringToFront();
				return Ok(new JsonObject { ["queued"] = true });
			case "capabilities":
				return Ok(new JsonObject { ["allowInput"] = settings.Current.Agents.ApiAllowInput });
			case "history":
				return vault.IsLocked
					? Fail("History is locked.")
					: Ok(ApiHistory.Search(commands.List(settings.Current.Session.HistoryDays), request));
			case string m when PageMethods.Contains(m):
				try
				{
					// For example, task_ask waits AskingWait, send or wait waits TypingWait, and
					// tasks waits five seconds.
					var waiting = m == "task_ask" ? AskingWait
						: ApiMethods.Typing.Contains(m) || m is "wait" or "agent_ask" ? TypingWait
						: PageWait;
					var result = await AskPageAsync("api", new JsonObject
					{
						["method"] = m,
						["args"] = request.DeepClone(),
					}, waiting).ConfigureAwait(false);
					if (OutputMethods.Contains(m))
						result = TerminalOutput.ForAgent(result);
					if (m == "open" && activate)
						window.BringToFront();
					return Ok(result);
				}
				catch (InvalidOperationException e)
				{
					return Fail(e.Message);
				}
			default:
				return Fail($"Unknown method {method}.");
		}
	}

	/// <returns>Why this call isn't allowed, or null when it is.</returns>
	internal static string? SwitchedOff(string method, JsonObject request, bool allowInput)
	{
		if (allowInput)
			return null;
		if (method is "open" && RunsCommand(request))
			return "Opening a terminal that runs a command from scripts and agents is off. Turn it "
				+ "on in Braneto: Settings › Terminal › Let scripts and agents type.";
		if (ApiMethods.Typing.Contains(method))
			return "Typing into terminals from scripts and agents is off. Turn it on in Braneto: "
				+ "Settings › Terminal › Let scripts and agents type.";
		if (ApiMethods.Scheduling.Contains(method))
			return "Adding and running schedules from agents is off. Turn it on in Braneto: "
				+ "Settings › Terminal › Let scripts and agents type.";
		return null;
	}

	/// <summary>Whether an open request starts a command rather than
	/// just opening an empty tab.</summary>
	internal static bool RunsCommand(JsonObject request)
	{
		// A command of "" or whitespace does not run anything. A number, an object or a non-empty
		// string does, and so does argv unless it is an empty array.
		if (request["command"] is { } command
			&& (command is not JsonValue value || !value.TryGetValue<string>(out var text)
				|| !string.IsNullOrWhiteSpace(text)))
			return true;
		return request["argv"] is { } argv && (argv is not JsonArray list || list.Count > 0);
	}

	private static readonly TimeSpan PageWait = TimeSpan.FromSeconds(5);
	/// <summary>
	/// Each limit ends five seconds before its pipe limit, so a page timeout still comes back as an
	/// error reply.
	/// </summary>
	private static readonly TimeSpan TypingWait = PipeTimeouts.ApiWaiting - TimeSpan.FromSeconds(5);
	private static readonly TimeSpan AskingWait = PipeTimeouts.Asking - TimeSpan.FromSeconds(5);

	/// Asks the page and waits for its answer, so the window's state is what's
	/// reported back.
	public async Task<JsonNode?> AskPageAsync(string type, JsonObject fields, TimeSpan? wait = null)
	{
		var requestId = Guid.NewGuid().ToString("N");
		// Asynchronous continuations keep the router's TrySetResult from running the awaiting code
		// inline on its own thread.
		var tcs = new TaskCompletionSource<ApiResult>(TaskCreationOptions.RunContinuationsAsynchronously);
		// The entry is registered before posting, so a fast reply can find it.
		_calls[requestId] = tcs;
		page.PostJson(new PageCall(type, requestId, fields).Json());
		try
		{
			var reply = await tcs.Task.WaitAsync(wait ?? PageWait).ConfigureAwait(false);
			// A non-empty error throws; otherwise the result is re-parsed into a JsonNode, or null
			// when absent.
			return reply.Error is { Length: > 0 } error
				? throw new InvalidOperationException(error)
				: reply.Result is { } result ? JsonNode.Parse(result.GetRawText()) : null;
		}
		catch (TimeoutException) { throw new InvalidOperationException("Braneto's window didn't answer."); }
		finally { _calls.TryRemove(requestId, out _); }
	}

	public static class CallFields
	{
		public const string Method = "method";
		public const string Args = "args";
	}

	/// The methods the web page implements. Each one
	/// round-trips the page, so one that isn't listed here would come back
	/// "Unknown method" instead of doing anything.
	private static readonly string[] PageMethods =
	[
		"tasks", "task", "task_tick", "task_done",
		"task_add", "task_edit", "task_delete",
		"schedules", "schedule_add", "schedule_run", "schedule_set",
		"notepad_pages", "notepad_read", "notepad_add",
		"notepad_write", "notepad_rename",
		"task_ask",
		"list", "state", "status", "open", "send",
		"snippets", "snippet", "read", "wait",
		"ask", "agent_ask",
	];

	/// <summary>
	/// Terminal text from these methods is passed through TerminalOutput.ForAgent before it is
	/// returned.
	/// </summary>
	private static readonly string[] OutputMethods = ["read", "wait", "ask"];

	internal static JsonObject Ok(JsonNode? result) => new() { ["ok"] = true, ["result"] = result };
	internal static JsonObject Fail(string error) => new() { ["ok"] = false, ["error"] = error };
}
