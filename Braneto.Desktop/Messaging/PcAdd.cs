namespace Braneto.Desktop.Messaging;

internal static partial class FromPage
{
    /// <summary>
    /// Add (or find-existing) a container endpoint (<c>Address</c>, either http(s) or ws(s)),
    /// optionally trusting a server-cert <c>Code</c>, then probe + HTTP-load its <c>prompts.json</c>.
    /// Replies with a <c>pc:added</c> event with the same RequestId (success, already-exists,
    /// file-not-found, url-not-found, bad-json, or unreachable).
    /// </summary>
    internal sealed record PcAdd(string? RequestId = null, string? Address = "", string? Code = "") : IPageMessage
    {
        /// <summary>
        /// The reply comes back as pc:added, not pc:add. Address and Code default to empty rather
        /// than null, so an omitted Code means no certificate is trusted.
        /// </summary>
        public static string Type => "pc:add";

        /// <summary>Correlates the <c>pc:added</c> reply.</summary>
        public string? RequestId { get; init; } = RequestId;
        /// <summary>The container endpoint URL — http(s) or ws(s).</summary>
        public string? Address { get; init; } = Address;
        /// <summary>Optional server-cert code to trust for a <c>wss://</c> Address.</summary>
        public string? Code { get; init; } = Code;
    }
}
