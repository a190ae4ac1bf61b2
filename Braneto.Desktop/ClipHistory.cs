/*
 * Names the six clip kinds as string constants and gathers them in one read-only list.
 */
using System.Text.Json.Serialization;

namespace Braneto.Desktop;

// The closed set of clip kinds.
internal static class ClipKinds
{
    public const string Text = "text", Command = "command", Path = "path",
                        Url = "url", Image = "image", Secret = "secret";

    /// <summary>
    /// A new kind must be added here as well as above.
    /// </summary>
    public static readonly IReadOnlyList<string> All = [Text, Command, Path, Url, Image, Secret];
}
