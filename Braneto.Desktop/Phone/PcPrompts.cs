namespace Braneto.Desktop.Phone;

/// <summary>The PC's HTTP API — what the phone asks the Windows side for.</summary>
internal static class PcPrompts
{
    /// <summary>The route for the recent prompts.</summary>
    public const string Path = "/api/prompts";

    /// <summary>The JSON property names of a result, the body, and a failure.</summary>
    public static class Fields
    {
        /// <summary>
        /// These strings form the JSON the phone reads, so changing one changes the wire format.
        /// </summary>
        public const string Pane = "pane";
        public const string Prompts = "prompts";
        public const string Text = "text";
        public const string At = "at";
        public const string Sessions = "sessions";
        public const string Found = "found";
        public const string Steps = "steps";
        public const string Kind = "kind";
        public const string Tool = "tool";
        public const string Failed = "failed";
    }
}
