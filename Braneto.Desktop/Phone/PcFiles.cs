namespace Braneto.Desktop.Phone;

/// <summary>A folder or file name carried in a header of <c>/api/files/put</c>. A header is ASCII
/// only, so the name travels percent-encoded and any name at all arrives as it was sent.</summary>
internal static class PcFiles
{
    public static string Encode(string text) => Uri.EscapeDataString(text);

    public static string Decode(string text) => Uri.UnescapeDataString(text);
}
