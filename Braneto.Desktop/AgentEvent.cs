using System.Collections.Generic;
using System.Text.Json;

namespace Braneto.Desktop;

/// <summary>
/// One hook event as a positional record: adding a parameter anywhere but the end shifts every
/// positional construction and deconstruction. Optional fields default to null, except Agent, which
/// defaults to "claude" but still accepts an explicit null.
/// </summary>
internal sealed record AgentEvent(
    string Pane, string Event, string Session, string Tool, string Message,
    string Reason, string? File = null, string? Cwd = null,
    IReadOnlyList<string>? Dirs = null, string? Target = null,
    Subagent? Subagent = null,
    // Raw statusLine payload forwarded verbatim by `braneto status` — the dock's plan
    // and context readings. Null for every other event.
    StatusReport? Status = null,
    // `SessionStart`'s working directory — the fresh project folder a source="resume" event
    // hands the codex terminal on `/resume { agent: "codex", folder }`.
    string? Folder = null,
    // the prompt `/resume { agent: "claude" }` injects after the foreground relaunch
    // — the one right after `/clear`, so from the next `UserPromptSubmit` on the pane's
    // bookkeeping names the picked session, not the old relaunched one.
    string? Prompt = null,
    // the CLI dialect the event came from, lower-cased. Every event carries one — `claude`
    // by default, or whatever `BRANETO_AGENT_KIND` the spawn exported on the shim path
    // — so the app always knows which agent the hook speaks for.
    string? Agent = "claude");
