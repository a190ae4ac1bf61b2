namespace Braneto.Desktop;

// The names a restored closed terminal's record is written under. Sessions writes them and Bridge
// both writes and reads them — once rather than a raw string at each.
internal static class TerminalRecordFields
{
    public const string Id = "id";
    /// <summary>
    /// Bridge reads these back, so renaming one strands records already written.
    /// </summary>
    public const string Lines = "lines";
}
