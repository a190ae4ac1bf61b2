namespace Braneto.Desktop;

/// <summary>The `{name}`s an action's target and arguments may use, each filled from the terminal it runs from.</summary>
internal static class ActionPlaceholders
{
    public const string Repo = "repo", Branch = "branch", Folder = "folder", File = "file", Line = "line",
                        Port = "port", Selection = "selection", Url = "url", Image = "image";

    public static readonly IReadOnlyList<string> All = [Repo, Branch, Folder, File, Line, Port, Selection, Url, Image];
}
