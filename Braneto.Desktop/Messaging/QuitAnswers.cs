using System.Text.Json;
using static Braneto.Desktop.Messaging.FromPage;
using static Braneto.Desktop.Messaging.ToPage;
using Braneto.Desktop.Platform;
using Braneto.Desktop.Services;

namespace Braneto.Desktop.Messaging;

using Json = System.Text.Json.JsonSerializer;

/// <summary>How the page answers when asked whether it may close.</summary>
internal static class QuitAnswers
{
    public const string Quit = "quit";
    public const string Stay = "stay";

    /// <summary>The question is open and the page has not answered yet.</summary>
    public const string Asking = "asking";
}
