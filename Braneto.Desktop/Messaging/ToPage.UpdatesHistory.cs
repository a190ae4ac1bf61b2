/*
 * Records for the messages the host sends to the frontend about updates, history, command lists
 * and repository snippets. Each record that implements IHostMessage has a static Type string
 * naming its message. UpdateAvailable and UpdateProgress are not messages themselves; they are
 * carried inside UpdateStatus.
 */
using System.Collections.Generic;
using System.Text.Json;

namespace Braneto.Desktop.Messaging;

// Messages the host sends to the frontend (discriminated by "type").
internal static partial class ToPage
{
    internal sealed partial record UpdateStatus(string Current, long? CheckedAt, bool Failed, UpdateAvailable? Available, UpdateProgress? Progress)
        : IHostMessage
    {
        /// <summary>
        /// Type is static, so the name belongs to the record type rather than to each instance.
        /// </summary>
        public static string Type => "update:status";
    }
    /// <summary>
    /// Not a message on its own. It fills UpdateStatus.Available, which may be null.
    /// </summary>
    internal sealed record UpdateAvailable(string Version, string Date, string Notes, bool Installable, bool EndsShells, bool Linux);
    internal sealed record UpdateProgress(string State, int Percent, string Message, string Command);
    internal sealed record History(object? Entries) : IHostMessage
    {
        public static string Type => "history";
    }
    /// <summary>
    /// Entries stays an untyped JsonElement rather than a typed list.
    /// </summary>
    internal sealed record CommandList(JsonElement Entries) : IHostMessage
    {
        public static string Type => "history:commands";
    }

    internal sealed record RepoSnippetsFound(
        string RequestId,
        string Root,
        IReadOnlyList<RepoSnippet> Snippets,
        IReadOnlyList<RepoSnippet> Shared,
        IReadOnlyList<RepoTask> Tasks,
        IReadOnlyList<TaskInput> Inputs,
        bool OnlyMe,
        IReadOnlyList<string> Warnings) : IHostMessage
    {
        public static string Type => "reposnippets:found";
    }

    internal sealed record RepoSnippetsSaved(string RequestId, string Error) : IHostMessage
    {
        public static string Type => "reposnippets:saved";
    }
}
