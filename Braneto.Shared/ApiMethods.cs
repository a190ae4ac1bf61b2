/*
 * Names every request method of the wire protocol as a string constant, so senders and the
 * receiving switch share one spelling. Values are lowercase, with words joined by underscores, and
 * a request must match one exactly. Two lists group related methods so a caller can test a method
 * against a whole category instead of naming each one.
 */
namespace Braneto.Shared;

/// <summary>Wire-protocol method names — the JSON <c>method</c> field that Braneto switches on.</summary>
internal static class ApiMethods
{
    /// <summary>
    /// Every value must stay byte-for-byte identical to the method string a client sends, because
    /// matching is exact.
    /// </summary>
    public const string List = "list";
    public const string State = "state";
    public const string Status = "status";
    public const string Open = "open";
    public const string Send = "send";
    public const string Snippets = "snippets";
    public const string Snippet = "snippet";
    public const string Read = "read";
    public const string Wait = "wait";
    public const string Ask = "ask";
    public const string History = "history";
    public const string Capabilities = "capabilities";
    public const string Activate = "activate";
    public const string Tasks = "tasks";
    /// <summary>
    /// Task and the task_ methods below share a prefix only in their strings; each is a separate
    /// constant and gets no grouping list here.
    /// </summary>
    public const string Task = "task";
    public const string TaskTick = "task_tick";
    public const string TaskDone = "task_done";
    public const string TaskAdd = "task_add";
    public const string TaskEdit = "task_edit";
    public const string TaskDelete = "task_delete";
    public const string Schedules = "schedules";
    public const string ScheduleAdd = "schedule_add";
    public const string ScheduleRun = "schedule_run";
    public const string ScheduleSet = "schedule_set";
    public const string NotepadPages = "notepad_pages";
    public const string NotepadRead = "notepad_read";
    public const string NotepadAdd = "notepad_add";
    public const string NotepadWrite = "notepad_write";
    public const string NotepadRename = "notepad_rename";
    public const string TaskAsk = "task_ask";
    public const string AgentAsk = "agent_ask";

    /// <summary>Methods that drive the active agent.</summary>
    public static readonly IReadOnlyList<string> Typing = [Send, Snippet, Ask];

    /// <summary>
    /// Groups the three schedule_ methods so one membership test covers them; a new schedule method
    /// must be added here to join the category.
    /// </summary>
    public static readonly IReadOnlyList<string> Scheduling = [ScheduleAdd, ScheduleRun, ScheduleSet];
}
