using System;

namespace Braneto.Desktop.Features;

/// <summary>
/// The UI-automation control channel, normally <i>off</i>: it is enabled only when both
/// environment settings, a port and a token, are present.
/// </summary>
internal sealed record TestDriverOptions(int Port = 0, string? Token = null)
{
    /// <summary>
    /// FromEnvironment reads these two variable names.
    /// </summary>
    private const string PortVariable = "BRANETO_TEST_DRIVER";
    private const string TokenVariable = "BRANETO_TEST_TOKEN";

    /// <summary>The highest legal TCP port.</summary>
    private const int MaxPort = 65535;

    /// <summary>Enabled only with a real port and a non-empty token; both have to be set.</summary>
    public bool Enabled
    {
        get
        {
            var port = Port;

            // A missing or unparsable port arrives as 0 and fails this range check, so the channel
            // stays off unless both settings are present; a whitespace-only token counts as
            // absent.
            return port > 0 && port <= MaxPort && !string.IsNullOrWhiteSpace(Token);
        }
    }

    /// <summary>The configuration named in the process environment.</summary>
    public static TestDriverOptions FromEnvironment() =>
        new(
            int.TryParse(Environment.GetEnvironmentVariable(PortVariable), out var port) ? port : 0,
            Environment.GetEnvironmentVariable(TokenVariable));
}
