using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Braneto.Agent;

/// <summary>
/// The client side of the wire. An agent is a separate program that talks to
/// Braneto with JSON requests.
///
/// Named pipes on Windows, Unix sockets elsewhere; Braneto listens in the
/// same place either way, and the client finds whatever it is running as.
/// </summary>
internal static class Api
{
    // kill(2)'s "does it exist" question: no signal delivered, just an answer.
    private const int EPERM = 1; // it's there, but it isn't ours
    private const string JsonNull = "null";

    [DllImport("libc", SetLastError = true)]
    private static extern int kill(int pid, int signal);

    public static string? FindPipe()
    {
        string? explicitPipe = Environment.GetEnvironmentVariable("BRANETO_PIPE");
        if (!string.IsNullOrEmpty(explicitPipe))
            return explicitPipe;
        try
        {
            if (OperatingSystem.IsWindows())
            {
                return Directory.GetFiles(@"\\.\pipe\")
                    .Select(Path.GetFileName)
                    .FirstOrDefault(pipeName => pipeName is not null &&
                        (pipeName == "braneto-main" ||
                         (pipeName.StartsWith("braneto-") &&
                          int.TryParse(pipeName["braneto-".Length..], out _))));
            }
            // The main window first; if it isn't running, any window still holding
            // its own pipe will answer — an agent needs a window, not THE one.
            return Directory.GetFiles(Path.GetTempPath(), "CoreFxPipe_braneto-*")
                .Select(path => Path.GetFileName(path)["CoreFxPipe_".Length..])
                .FirstOrDefault(pipeName => pipeName == "braneto-main" ||
                    (int.TryParse(pipeName["braneto-".Length..], out int pid) && IsRunning(pid)));
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return null; // nowhere to look, or nobody home yet — treated as "not running"
        }
    }

    /// <summary>
    /// The pipe of a window that has already gone is still sitting in the temp
    /// directory, so FindPipe only offers a numbered pipe whose process is alive.
    /// </summary>
    private static bool IsRunning(int pid) =>
        kill(pid, 0) == 0 || Marshal.GetLastPInvokeError() == EPERM;

    /// <summary>
    /// Sends one request. The pipe may be given when it has been found already,
    /// so that the request goes to that window; otherwise FindPipe picks one.
    /// </summary>
    public static JsonNode? Call(string method, JsonObject? arguments = null, string? pipe = null)
    {
        pipe ??= FindPipe() ?? throw new ApiException("Braneto isn't running.");
        JsonObject request = arguments?.DeepClone().AsObject() ?? new JsonObject();
        request["v"] = 1;
        request["api"] = method;
        // Naming the pane you came from is the one way to address your own
        // workspace.
        if (request["from"] is null)
        {
            string? pane = Environment.GetEnvironmentVariable("BRANETO_PANE_ID");
            if (!string.IsNullOrEmpty(pane))
                request["from"] = pane;
        }
        string reply = Protocol.Send(pipe, request.ToJsonString(), Braneto.Shared.PipeTimeouts.ForApi(method))
            ?? throw new ApiException("Braneto didn't answer.");
        var response = JsonNode.Parse(reply) as JsonObject
            ?? throw new ApiException("Braneto's answer wasn't readable.");
        if (Braneto.Shared.JsonRead.AsBool(response["ok"]) != true)
            throw new ApiException(response["error"]?.ToString() ?? "Braneto refused.");
        return response["result"];
    }

    /// <summary>
    /// The answer, indented — the wire format itself rather than a re-wording.
    /// </summary>
    public static string Pretty(JsonNode node)
    {
        return node?.ToJsonString(new JsonSerializerOptions { WriteIndented = true }) ?? JsonNull;
    }
}

internal sealed class ApiException : Exception
{
    public ApiException(string message) : base(message) { }
}
