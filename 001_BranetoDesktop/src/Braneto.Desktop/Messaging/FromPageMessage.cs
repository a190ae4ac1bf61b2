namespace Braneto.Desktop.Messaging;

/// <summary>
/// Incoming messages from page JS. Each carries its <c>type</c> on the wire; the
/// type is the record's static <c>Type</c> property.
/// </summary>
internal static class FromPage
{
    internal sealed record GitViewSearchCode(string? RequestId=null, string? Remote=null, string? Root=null, string? Query=null,
        int Batch=0) : IPageMessage
    {
        public required string RequestId { get;  init; } = RequestId!;
        public required string Remote { get;  init; } = Remote!;
        public required string Root { get;  init; } = Root!;
        public required string Query { get;  init; } = Query!;
        public required int Batch { get;  init; } = Batch;

        public static string Type => "gitview:searchCode";
    }

    internal sealed record GitViewBranches(string? RequestId=null, string? Remote=null, string? Root=null) : IPageMessage
    {
        public required string RequestId { get;  init; } = RequestId!;
        public required string Remote { get;  init; } = Remote!;
        public required string Root { get;  init; } = Root!;

        public static string Type => "gitview:branches";
    }

    internal sealed record GitViewAct(string? RequestId=null, string? Remote=null, string? Root=null, string? Action=null,
        string? Path=null, string? Ref=null, bool HasCommits=true ) : IPageMessage
    {
        public required string RequestId { get;  init; } = RequestId!;
        public required string Remote { get;  init; } = Remote!;
        public required string Root { get;  init; } = Root!;
        public required string Action { get;  init; } = Action!;
        public required string? Path { get;  init; } = Path;
        public required string? Ref { get;  init; } = Ref;
        public required bool HasCommits { get;  init; } = HasCommits;

        public static string Type => "gitview:act";
    }

    internal sealed record GitViewPushInfo(string? RequestId=null, string? Remote=null, string? Root=null) : IPageMessage
    {
        public required string RequestId { get;  init; } = RequestId!;
        public required string Remote { get;  init; } = Remote!;
        public required string Root { get;  init; } = Root!;

        public static string Type => "gitview:pushInfo";
    }

    internal sealed record GitViewPush(string? RequestId=null, string? Remote=null, string? Root=null) : IPageMessage
    {
        public required string RequestId { get;  init; } = RequestId!;
        public required string Remote { get;  init; } = Remote!;
        public required string Root { get;  init; } = Root!;

        public static string Type => "gitview:push";
    }

    internal sealed record GitViewCommitCreate(string? RequestId=null, string? Remote=null, string? Root=null, string? Message=null,
        bool All=false) : IPageMessage
    {
        public required string RequestId { get;  init; } = RequestId!;
        public required string Remote { get;  init; } = Remote!;
        public required string Root { get;  init; } = Root!;
        public required string Message { get;  init; } = Message!;
        public required bool All { get;  init; } = All;

        public static string Type => "gitview:commitCreate";
    }

    internal sealed record GitViewUndoCommit(string? RequestId=null, string? Remote=null, string? Root=null) : IPageMessage
    {
        public required string RequestId { get;  init; } = RequestId!;
        public required string Remote { get;  init; } = Remote!;
        public required string Root { get;  init; } = Root!;

        public static string Type => "gitview:undoCommit";
    }

    internal sealed record WorktreeCreate(string? RequestId=null, string? Folder=null, string? Branch=null, string? Base=null) :
        IPageMessage
    {
        public required string RequestId { get;  init; } = RequestId!;
        public required string Folder { get;  init; } = Folder!;
        public required string Branch { get;  init; } = Branch!;
        public required string? Base { get;  init; } = Base;

        public static string Type => "worktree:create";
    }
}
