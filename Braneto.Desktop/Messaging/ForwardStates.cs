/*
 * Lists the words that label a forward's state on the forwards page. They are wire strings, so the
 * page has to use exactly the same text.
 */
using System.Text.Json;
using static Braneto.Desktop.Messaging.FromPage;
using static Braneto.Desktop.Messaging.ToPage;
using Braneto.Desktop.Platform;
using Braneto.Desktop.Services;

namespace Braneto.Desktop.Messaging;

using Json = System.Text.Json.JsonSerializer;

/// <summary>How a forward is shown on the forwards page.</summary>
internal static class ForwardStates
{
    public const string Starting = "starting";
    public const string Running = "running";
    public const string Stopped = "stopped";
    public const string Failed = "failed";
}
