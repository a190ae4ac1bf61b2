using System.Text.Json;
using static Braneto.Desktop.Messaging.FromPage;
using static Braneto.Desktop.Messaging.ToPage;
using Braneto.Desktop.Services;

namespace Braneto.Desktop.Platform;

using Json = System.Text.Json.JsonSerializer;

/// <summary>What the running processes can tell about the terminals' shells.</summary>
internal interface ISystemProcesses
{
    /// <summary>The ports each terminal's session is listening on.</summary>
    IReadOnlyDictionary<string, int[]> TerminalPorts(IReadOnlyDictionary<string, int> sessionPids);

    /// <summary>Whether the process belongs to the browser engine.</summary>
    bool IsBrowserEngine(ProcessEntry process);
}
