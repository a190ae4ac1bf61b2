using System;
using System.Collections.Generic;
using System.Text.Json;

namespace Braneto.Desktop.Messaging;

/// <summary>
/// Messages the Braneto host sends to its page. A host emits a message by
/// sending an object with <c>{ type, ...fields }</c> over the message channel.
/// A new feature adds its own messages here, or nests its own namespace.
/// </summary>
internal static partial class ToPage
{
    /// <summary>A worktree operation failed (create, remove, or a pre/post_task hook).</summary>
#if LEFT_OUT // a copy: ToPage.WorktreeFailed is built from WalkthroughMessages.cs
    internal sealed record WorktreeFailed(string RequestId, string Message) : IHostMessage
    {
        public static string Type => "worktree:reply";
        public bool Ok => false;
    }
#endif

    /// <summary>The host's prompts, read from the project's <c>prompts/</c>
    /// directory, plus any steps discovered alongside them (e.g. a
    /// <c>step/</c> directory). <paramref name="Error"/> is set when the
    /// directory can't be inspected at all (unset <c>DIRECTOR_WORKING_DIRECTORY</c>,
    /// missing folder, ...).</summary>
    internal sealed record PromptsListed(
        string RequestId,
        IReadOnlyList<AgentPrompt> Prompts,
        string? Error = null,
        IReadOnlyList<AgentStep>? Steps = null) : IHostMessage
    {
        public static string Type => "prompts:listed";
    }

    /// <summary>PC view projected for the wire. Screen bytes travel separately,
    /// on the data frame for the freshly attached client; later growth
    /// arrives as diffs.</summary>
    internal sealed record Pcs(IReadOnlyList<PcView> Items) : IHostMessage
    {
        public static string Type => "pc:list";
    }

    /// <summary>A client paused this Tab's PC, or deferred the pause until idle.</summary>
    internal sealed record PcPaused(string Tab, string? By = null) : IHostMessage
    {
        public static string Type => "pc:paused";
    }

    /// <summary>Reply to pc:manage.</summary>
    internal sealed record PcManaged(string RequestId, string? Error) : IHostMessage
    {
        public static string Type => "pc:managed";
    }

    /// <summary>Reply to pc:add.</summary>
    internal sealed record PcAdded(string RequestId, string? Error) : IHostMessage
    {
        public static string Type => "pc:added";
    }

    /// <summary>PC output. The same {tab,data,screen} shape as a
    /// WebSocket data frame: the host can address page and browser
    /// recipients in one batch.</summary>
    internal sealed record PcOutput(string Tab, string Data, bool Screen) : IHostMessage
    {
        public static string Type => "pc:output";
    }

    /// <summary>A PC ended out from under us (crash or external kill), so
    /// its Tab is free to run the command again.</summary>
    internal sealed record PcLost(string Tab, string? Error) : IHostMessage
    {
        public static string Type => "pc:lost";
    }

    /// <summary>PC:create refused — Tab is occupied, port is taken, or the
    /// spawn failed. The page must know before it opens a terminal view.</summary>
    internal sealed record PcRefused(string Tab, string? Error) : IHostMessage
    {
        public static string Type => "pc:refused";
    }

    /// <summary>A schedule tick: query <c>schedules:due</c> now rather than
    /// waiting out the poll interval.</summary>
    internal sealed record ScheduleTick() : IHostMessage
    {
        public static string Type => "schedule:tick";
    }

    internal sealed record ScheduleEnded(
        string RunId,
        int? ExitCode,
        string? Output,
        bool Stopped,
        string? Error) : IHostMessage
    {
        public static string Type => "schedule:ended";
    }
}
