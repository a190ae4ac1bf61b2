using System.Text.Json;
using static Braneto.Desktop.Messaging.FromPage;
using static Braneto.Desktop.Messaging.ToPage;
using Braneto.Desktop.Platform;
using Braneto.Desktop.Services;

namespace Braneto.Desktop.Messaging;

using Json = System.Text.Json.JsonSerializer;

/// <summary>What a main-window action can be asked to do.</summary>
internal static class WindowActions
{
    public const string Minimize = "minimize";
    public const string Maximize = "maximize";
    public const string Close = "close";
    public const string Quit = "quit";

    /// <summary>Dragging the window by its own strip, which the page owns.</summary>
    public const string Drag = "drag";
    public const string Resize = "resize";
    public const string Focus = "focus";
    public const string Fade = "fade";
    public const string Solid = "solid";
    public const string OnTop = "onTop";
    public const string NotOnTop = "notOnTop";

    /// <summary>The window has been shown.</summary>
    public const string Opened = "opened";
}
