using System.Text.Json;

namespace Braneto.Desktop.Messaging;

// The Compact timeline, cut down to what a phone shows.
//
// CompactKinds are the lines. Thinking and tool lines are what the agent was doing, and a phone
// draws those as a progress line, the reply underneath. The others are the conversation itself.
// CompactVerbs are the verb a tool row puts in front: everyday words for the action rather than
// the tools' own names. "Tool" on its own names no action; it's the fallback for a tool that maps
// to none of the others.
internal static class CompactKinds
{
    /// <summary>
    /// Kinds are lower-case names, while verbs are capitalized because they are the words put in
    /// front of a tool row.
    /// </summary>
    public const string Prompt = "prompt";
    public const string Reply = "reply";
    public const string Thinking = "thinking";
    public const string Tool = "tool";
    public const string End = "end";
    public const string Interrupted = "interrupted";
    /// <summary>
    /// Every kind above must be listed here too; one left out is missing from anything that walks
    /// All.
    /// </summary>
    public static readonly IReadOnlyList<string> All =
    [
        Prompt, Reply, Thinking, Tool, End, Interrupted,
    ];
}

internal static class CompactVerbs
{
    public const string Search = "Search";
    public const string Read = "Read";
    public const string List = "List";
    public const string Edit = "Edit";
    public const string Write = "Write";
    public const string Run = "Run";
    public const string Test = "Test";
    public const string Web = "Web";
    public const string Agent = "Agent";
    public const string Plan = "Plan";
    public const string Ask = "Ask";
    /// <summary>
    /// The value is upper-case "MCP" rather than the member's own spelling, unlike every other verb
    /// here.
    /// </summary>
    public const string Mcp = "MCP";
    public const string Tool = "Tool";

    /// <summary>
    /// Same rule as CompactKinds.All: every verb constant belongs in this list, including the Tool
    /// fallback.
    /// </summary>
    public static readonly IReadOnlyList<string> All = [
        Search, Read, List, Edit, Write, Run, Test, Web, Agent, Plan, Ask, Mcp, Tool,
    ];
}

// One row of the Compact timeline. Kind is one of CompactKinds, Verb one of CompactVerbs for a
// tool row; Questions carries what the agent asked, with the options it offered.
internal sealed record CompactLine(
    string Key,
    string Kind,
    string Text,
    string? Verb = null,
    string? Detail = null,
    bool Failed = false,
    bool Done = true,
    IReadOnlyList<CompactQuestion>? Questions = null,
    string? Body = null,
    bool? Final = null,
    bool? Cut = null);

internal sealed record CompactQuestion(string Question, string Header, bool Multi, IReadOnlyList<CompactOption> Options);

internal sealed record CompactOption(string Label, string Description);

// A file to copy onto the phone: where it is and the name it goes by.
internal sealed record FileCopy(string Path = "", string Name = "");
