namespace Braneto.Desktop;

/// <summary>The protocols a network port can be opened with.</summary>
/// <remarks>
/// "raw" is a bare TCP connection: what you type goes over it as it is. "telnet" speaks the Telnet
/// protocol over the connection.
/// </remarks>
internal static class NetworkProtocols
{
    public const string Raw = "raw";
    public const string Telnet = "telnet";
    public const string Default = Raw;

    /// <summary>
    /// Any value other than Telnet, unknown ones included, is described as raw TCP.
    /// </summary>
    public static string Describe(string protocol) => protocol switch
    {
        Telnet => "Telnet",
        _ => "raw TCP",
    };
}
