using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;

using Braneto.Shared;

namespace Braneto.Desktop.Messaging;

/// <summary>
/// Common reads on a host's parsed message.
/// </summary>
internal static class HostMessage
{
    /// <summary>
    /// The key a message is dispatched by. Its value is matched against the static Type a message
    /// type declares.
    /// </summary>
    public const string TypeProperty = "type";

    private const string EmptyObject = "{}";
}

/// <summary>
/// A message a host handles: one the page or an API caller sent. Each names
/// the wire it travels under, so the handler's registration cannot get that
/// name wrong.
/// </summary>
internal interface IHostMessage
{
    /// <summary>
    /// Being static abstract, every implementing type must supply its own name, read through a type
    /// parameter with no instance. Registration by type therefore cannot use the wrong string.
    /// </summary>
    static abstract string Type { get; }
}

/// <summary>
/// A message the host sends to the page.
/// </summary>
internal interface IPageMessage
{
    static abstract string Type { get; }
}

/// <summary>
/// A group of handlers a host wires up.
/// </summary>
internal interface IMessageHandler
{
    /// <summary>
    /// Called once per handler group, to add its handlers to the router.
    /// </summary>
    void Register(MessageRouter router);
}

/// <summary>
/// A service that needs explicit startup after the panel is available.
/// </summary>
internal interface IStartable
{
    /// <summary>
    /// Runs after the panel exists, so work that needs the panel goes here rather than in a
    /// constructor.
    /// </summary>
    void Start();
}

/// <summary>
/// What the page sends to close the window: the terminals' own confirmation,
/// or the host's question before it, when something else would be lost too.
/// </summary>
internal static class QuitAnswers
{
    public const string Quit = "quit";
    public const string Stay = "stay";

    // The host's own wait for one of those two, never something the page sends.
    public const string Asking = "asking";
}

/// <summary>
/// The eight edges and corners a window can be resized from.
/// </summary>
internal static class ResizeEdges
{
    /// <summary>
    /// Compass letters. The corners combine the two edges they join, north or south first.
    /// </summary>
    public const string North = "n";
    public const string South = "s";
    public const string East = "e";
    public const string West = "w";
    public const string NorthWest = "nw";
    public const string NorthEast = "ne";
    public const string SouthWest = "sw";
    public const string SouthEast = "se";
}

/// <summary>
/// The operations an SFTP request can ask for.
/// </summary>
internal static class SftpOperations
{
    public const string Get = "get";
    /// <summary>
    /// Short forms such as rm and rmdir are the wire spellings, whatever the member names say.
    /// </summary>
    public const string Remove = "rm";
    public const string RemoveDirectory = "rmdir";
    public const string MakeDirectory = "mkdir";
    public const string Rename = "rename";
}

/// <summary>
/// The kinds of <c>window</c> message.
/// </summary>
internal static class WindowActions
{
    public const string Minimize = "minimize";
    public const string Maximize = "maximize";
    public const string Close = "close";
    public const string Quit = "quit";
    public const string Drag = "drag";

    // Content occupies the whole client rectangle, so the page asks the host to
    // run WM_NCLBUTTONDOWN itself at whichever edge it actually is under.
    public const string Resize = "resize";
}
