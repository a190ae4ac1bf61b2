using System.Text.Json.Serialization;
using Braneto.Desktop.Platform;

namespace Braneto.Desktop.Messaging;

/// <summary>
/// Messages from the host (desktop) to the frontend page.
/// Each message carries a <c>Type</c> string matching the frontend's expected message type.
/// </summary>
internal static partial class ToPage
{
    /// <summary>
    /// Type is static, so it takes no part in record equality or ToString, and System.Text.Json
    /// does not write it as a property of the record when serializing an instance.
    /// </summary>
    internal sealed record RepoSnippetsChanged(string Root) : IHostMessage
    {
        /// <summary>Discriminator string used by the frontend message router.</summary>
        public new static string Type => "reposnippets:changed";
    }

    internal sealed record SoundOutputs(IReadOnlyList<AudioOutput> Outputs) : IHostMessage
    {
        /// <summary>Discriminator string used by the frontend message router.</summary>
        public new static string Type => "sound:outputs";
    }

    internal sealed record Output(string Id, string Data) : IHostMessage
    {
        /// <summary>Discriminator string used by the frontend message router.</summary>
        public new static string Type => "output";
    }

    internal sealed record Exit(string Id, int Code) : IHostMessage
    {
        /// <summary>Discriminator string used by the frontend message router.</summary>
        public new static string Type => "exit";
    }

    internal sealed record Error(string Id, string Message) : IHostMessage
    {
        /// <summary>Discriminator string used by the frontend message router.</summary>
        public new static string Type => "error";
    }

    internal sealed record StartFolder(string Id, string Missing, string Folder) : IHostMessage
    {
        /// <summary>Discriminator string used by the frontend message router.</summary>
        public new static string Type => "start:folder";
    }

    internal sealed record Attached(string Id) : IHostMessage
    {
        /// <summary>Discriminator string used by the frontend message router.</summary>
        public new static string Type => "attached";
    }

    /// <summary>
    /// JsonPropertyName overrides any naming policy, so IsBusy is always written under the key
    /// "busy". The other properties follow the serializer's naming policy.
    /// </summary>
    internal sealed record Busy(
        string Id,
        [property: JsonPropertyName("busy")]
        bool IsBusy,
        string Name,
        bool Interactive) : IHostMessage
    {
        /// <summary>Discriminator string used by the frontend message router.</summary>
        public new static string Type => "busy";
    }

    internal sealed record FilesDropped(string Id, IReadOnlyList<string> Paths) : IHostMessage
    {
        /// <summary>Discriminator string used by the frontend message router.</summary>
        public new static string Type => "files:dropped";
    }

    /// <summary>
    /// System.Text.Json writes a dictionary with string keys as a JSON object. Each key maps to a
    /// JSON array of numbers.
    /// </summary>
    internal sealed record TerminalPorts(IReadOnlyDictionary<string, int[]> Ports) : IHostMessage
    {
        /// <summary>Discriminator string used by the frontend message router.</summary>
        public new static string Type => "ports:terminals";
    }

    internal sealed partial record TmuxData(string Id, string Data) : IHostMessage
    {
        /// <summary>Discriminator string used by the frontend message router.</summary>
        public new static string Type => "tmux:data";
    }
}
