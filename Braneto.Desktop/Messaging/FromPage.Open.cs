namespace Braneto.Desktop.Messaging;

/// <summary>
/// Messages the page→host bridge understands. Each record carries the
/// <c>type</c> string it is matched by.
/// </summary>
internal static partial class FromPage
{
#if LEFT_OUT // a copy: FromPage.OpenUrl is built from FromPage.Window.cs
    internal sealed record OpenUrl(string? Url) : IPageMessage
    {
        public static string Type => "open:url";
    }
#endif

    internal sealed record OpenPath(string? Path = null) : IPageMessage
    {
        public static string Type => "open:path";
    }

    internal sealed record OpenPage(string? Path = null) : IPageMessage
    {
        public static string Type => "open:page";
    }

    internal sealed record DataDirOpen : IPageMessage
    {
        public static string Type => "dataDir:open";
    }

    internal sealed record PickFolder(string? RequestId = null, string? Initial = null, string? Window = null) : IPageMessage
    {
        public static string Type => "dialog:pickFolder";
    }

    internal sealed record MemoryMeasure : IPageMessage
    {
        public static string Type => "memory:measure";
    }
}
