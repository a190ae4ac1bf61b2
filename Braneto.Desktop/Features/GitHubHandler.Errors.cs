using System.Text.Json;
using Braneto.Shared;

namespace Braneto.Desktop.Features;

internal sealed partial class GitHubHandler
{
    /// <summary>The reply's message: what gh, the repository or the request itself said went wrong, or, for
    /// anything else, a plain sentence, with the error kept in the crash log.</summary>
    private static string Error(Exception error)
    {
        if (error is IOException or UnauthorizedAccessException or ArgumentException or JsonException or TimeoutException)
            return error.Message;
        CrashLog.Caught(error);
        return "GitHub didn't answer as expected.";
    }
}
