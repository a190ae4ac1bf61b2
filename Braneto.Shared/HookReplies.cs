namespace Braneto.Shared;

/// <summary>The lines Braneto writes back down the hook pipes.</summary>
internal static class HookReplies
{
    public const string Ok = "{\"ok\":true}";
    public const string Unknown = "{\"ok\":false}";

    /// <summary>The reply that also asks to send an edit.</summary>
    public const string SendEdit = "{\"ok\":true,\"send\":\"edit\"}";

    /// <summary>
    /// These are substrings of the full replies: Ok and SendEdit both contain OkMark, but Unknown
    /// does not.
    /// </summary>
    public const string OkMark = "\"ok\":true";
    public const string SendEditMark = "\"send\":\"edit\"";
}
