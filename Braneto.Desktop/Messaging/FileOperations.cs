/*
 * Names the path operations as the page spells them. The values are wire text, so changing one
 * breaks agreement with the page.
 */
using System.Text.Json;
using static Braneto.Desktop.Messaging.FromPage;
using static Braneto.Desktop.Messaging.ToPage;
using Braneto.Desktop.Platform;
using Braneto.Desktop.Services;

namespace Braneto.Desktop.Messaging;

using Json = System.Text.Json.JsonSerializer;

/// <summary>How the page names a path operation.</summary>
internal static class FileOperations
{
    public const string Get = "get";
    /// <summary>
    /// Removing a file ("rm") and removing a folder ("rmdir") are separate words, so they stay
    /// separate operations.
    /// </summary>
    public const string Remove = "rm";
    public const string RemoveDirectory = "rmdir";
    public const string MakeDirectory = "mkdir";
    public const string Rename = "rename";
    public const string Open = "open";
    public const string Reveal = "reveal";
}
