namespace Braneto.Desktop.Messaging;

/// <summary>
/// Incoming messages from page JS. Each carries its <c>type</c> on the wire; the
/// type is the record's static <c>Type</c> property.
/// </summary>
internal static partial class FromPage
{
#if LEFT_OUT // a copy: FromPage.GitViewSearchCode is built from FromPage.GitView.cs
    internal sealed record GitViewSearchCode(string? RequestId=null, string? Remote=null, string? Root=null, string? Query=null,
        int Batch=0) : IPageMessage
    {
        public string RequestId { get;  init; } = RequestId!;
        public string Remote { get;  init; } = Remote!;
        public string Root { get;  init; } = Root!;
        public string Query { get;  init; } = Query!;
        public int Batch { get;  init; } = Batch;

        public static string Type => "gitview:searchCode";
    }
#endif

    internal sealed record GitViewBranches(string? RequestId=null, string? Remote=null, string? Root=null) : IPageMessage
    {
        public string RequestId { get;  init; } = RequestId!;
        public string Remote { get;  init; } = Remote!;
        public string Root { get;  init; } = Root!;

        public static string Type => "gitview:branches";
    }

    internal sealed record GitViewAct(string? RequestId=null, string? Remote=null, string? Root=null, string? Action=null,
        string? Path=null, string? Ref=null, bool HasCommits=true ) : IPageMessage
    {
        public string RequestId { get;  init; } = RequestId!;
        public string Remote { get;  init; } = Remote!;
        public string Root { get;  init; } = Root!;
        public string Action { get;  init; } = Action!;
        public string? Path { get;  init; } = Path;
        public string? Ref { get;  init; } = Ref;
        public bool HasCommits { get;  init; } = HasCommits;

        public static string Type => "gitview:act";
    }

    internal sealed record GitViewPushInfo(string? RequestId=null, string? Remote=null, string? Root=null) : IPageMessage
    {
        public string RequestId { get;  init; } = RequestId!;
        public string Remote { get;  init; } = Remote!;
        public string Root { get;  init; } = Root!;

        public static string Type => "gitview:pushInfo";
    }

    internal sealed record GitViewPush(string? RequestId=null, string? Remote=null, string? Root=null) : IPageMessage
    {
        public string RequestId { get;  init; } = RequestId!;
        public string Remote { get;  init; } = Remote!;
        public string Root { get;  init; } = Root!;

        public static string Type => "gitview:push";
    }

    internal sealed record GitViewCommitCreate(string? RequestId=null, string? Remote=null, string? Root=null, string? Message=null,
        bool All=false) : IPageMessage
    {
        public string RequestId { get;  init; } = RequestId!;
        public string Remote { get;  init; } = Remote!;
        public string Root { get;  init; } = Root!;
        public string Message { get;  init; } = Message!;
        public bool All { get;  init; } = All;

        public static string Type => "gitview:commitCreate";
    }

    internal sealed record GitViewUndoCommit(string? RequestId=null, string? Remote=null, string? Root=null) : IPageMessage
    {
        public string RequestId { get;  init; } = RequestId!;
        public string Remote { get;  init; } = Remote!;
        public string Root { get;  init; } = Root!;

        public static string Type => "gitview:undoCommit";
    }

    internal sealed partial record WorktreeCreate(string? RequestId=null, string? Folder=null, string? Branch=null, string? Base=null) :
        IPageMessage
    {
        public string RequestId { get;  init; } = RequestId!;
        public string Folder { get;  init; } = Folder!;
        public string Branch { get;  init; } = Branch!;
        public string? Base { get;  init; } = Base;

        public static string Type => "worktree:create";
    }
}
