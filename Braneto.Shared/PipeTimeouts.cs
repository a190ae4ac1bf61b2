namespace Braneto.Shared;

/// <summary>How long each side of the app's pipe waits for the other.</summary>
internal static class PipeTimeouts
{
    /// <summary>A request line, and the answer to one that the app gives at once.</summary>
    public static readonly TimeSpan Read = TimeSpan.FromSeconds(10);

    /// <summary>A request that waits on a terminal or its agent: room for the 110 s wait the tools advertise.</summary>
    public static readonly TimeSpan ApiWaiting = TimeSpan.FromSeconds(120);

    /// <summary>A question that waits for the user to decide.</summary>
    public static readonly TimeSpan Asking = TimeSpan.FromMinutes(10);

    /// <summary>The deadline of one API method.</summary>
    public static TimeSpan ForApi(string? method) =>
        method == ApiMethods.TaskAsk ? Asking
        : method is ApiMethods.Wait or ApiMethods.AgentAsk || ApiMethods.Typing.Contains(method ?? "") ? ApiWaiting
        : Read;
}
