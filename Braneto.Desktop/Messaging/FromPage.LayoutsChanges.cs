using System.Collections.Generic;
using System.Text.Json;
using Braneto.Desktop;

namespace Braneto.Desktop.Messaging;

internal static partial class FromPage
{
#if LEFT_OUT // a copy: FromPage.LayoutExport, the one with a nullable Name, is built from FromPage.GitViewWorktrees.cs
    internal sealed record LayoutExport(string Name, JsonElement Layout) : IPageMessage
    {
        public static string Type => "layout:export";
    }
#endif

    internal sealed record LayoutImport() : IPageMessage
    {
        public static string Type => "layout:import";
    }

    internal sealed record LayoutProbe(string RequestId = null, string Dir = null) : IPageMessage
    {
        public static string Type => "layout:probe";
    }

    internal sealed record ChangesList(string Id = "") : IPageMessage
    {
        public static string Type => "changes:list";
    }

    internal sealed record ChangesClear(string Id = "", string Path = null) : IPageMessage
    {
        public static string Type => "changes:clear";
    }

    internal sealed record ChangesGet(string Id = "", string RequestId = null, string Path = null, string Compare = null) : IPageMessage
    {
        public static string Type => "changes:get";
    }

    internal sealed record ChangesDiff(string RequestId = null, string Before = null, string After = null) : IPageMessage
    {
        public static string Type => "changes:diff";
    }

    internal sealed record PreviewWatch(IReadOnlyList<string> Paths = null) : IPageMessage
    {
        public static string Type => "preview:watch";
    }

    internal sealed record ChangesSearch(string Id = "", string RequestId = null, string Query = null) : IPageMessage
    {
        public static string Type => "changes:search";
    }

    internal sealed record ChangesResolve(
        string Id = "",
        string RequestId = null,
        string Text = null,
        bool Remote = false,
        string Cwd = null,
        string WsCwd = null) : IPageMessage
    {
        public static string Type => "changes:resolve";
    }

#if LEFT_OUT // a copy: FromPage.GitFolders, the one with a Type, is built from FromPage.GitView.cs
    internal sealed record GitFolders(IReadOnlyList<string> Folders = null, bool Force = false) : IPageMessage
    {
    }
#endif
}
