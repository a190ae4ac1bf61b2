using System.Collections.Generic;
using System.Text.Json;

namespace Braneto.Desktop.Messaging;

// JS -> C#: messages the page sends to the host.
internal static partial class FromPage
{
    /// <summary>
    /// Every parameter has a default, so a Start can be built with any field left out; Id is then
    /// "" and Cols and Rows are 0. Env stays a raw JsonElement rather than a typed object.
    /// </summary>
    internal sealed record Start(
        string Id = "",
        string? Profile = null,
        string? Cwd = null,
        int Cols = 0,
        int Rows = 0,
        JsonElement? Env = null,
        string? FallbackCwd = null
    ) : IPageMessage
    {
        /// <summary>
        /// Type is static, so the message kind is known without an instance; the string has to
        /// equal the type name the page sends.
        /// </summary>
        public static string Type => "start";
    }

    internal sealed record Input(string Id = "", string? Data = null) : IPageMessage
    {
        public static string Type => "input";
    }

    internal sealed record Resize(string Id = "", int Cols = 0, int Rows = 0) : IPageMessage
    {
        public static string Type => "resize";
    }

    internal sealed record Kill(string Id = "") : IPageMessage
    {
        public static string Type => "kill";
    }

    // Files dropped on the page.
    internal sealed partial record FilesDrop(string Id = "", IReadOnlyList<string>? Paths = null) : IPageMessage
    {
        public static string Type => "files:drop";
    }

    // Play a sound at a given volume.
    internal sealed record SoundPlay(string Name = "", int Volume = 60, string Device = "") : IPageMessage
    {
        /// <summary>
        /// Volume is 60 unless the sender gives one.
        /// </summary>
        public static string Type => "sound:play";
    }

    // Ask for the host's playback devices.
    internal sealed record SoundOutputs() : IPageMessage
    {
        public static string Type => "sound:outputs";
    }

    // Snippets: ask for a repo folder's snippets, or write them back.
    internal sealed record RepoSnippetsAsk(string? RequestId = null, string? Folder = null) : IPageMessage
    {
        public static string Type => "reposnippets:get";
    }

    internal sealed record RepoSnippetsSave(
        string? RequestId = null,
        string? Root = null,
        IReadOnlyList<RepoSnippet>? Snippets = null,
        bool OnlyMe = false
    ) : IPageMessage
    {
        public static string Type => "reposnippets:save";
    }
}
