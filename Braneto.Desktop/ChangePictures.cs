/*
 * Turns the bytes of an image file's two versions into base64 data: URLs on a ChangeView, with the
 * MIME type taken from the file's extension. OfFile drops HEAD's copy when its bytes equal the
 * disk's, then hands off to With.
 */
namespace Braneto.Desktop;

// Images are drawn from bytes, as data: URLs, rather than from a file:// URL.
internal static class ChangePictures
{
    private static readonly Dictionary<string, string> ImageTypes = new(StringComparer.OrdinalIgnoreCase)
    {
        [".png"] = "image/png",
        [".jpg"] = "image/jpeg",
        [".jpeg"] = "image/jpeg",
        [".gif"] = "image/gif",
        [".webp"] = "image/webp",
        [".bmp"] = "image/bmp",
        [".ico"] = "image/x-icon",
        [".avif"] = "image/avif",
        [".svg"] = "image/svg+xml",
    };

    /// <summary>
    /// An extension not in the table gives null, which callers read as "not an image".
    /// </summary>
    public static string TypeOf(string path) => ImageTypes.GetValueOrDefault(Path.GetExtension(path));

    public static ChangeView With(ChangeView view, string type, Blob before, Blob after)
    {
        string beforeSrc = Src(before, type);
        string afterSrc = Src(after, type);
        // A picture counts only when at least one side has bytes and neither side is TooLarge;
        // only then is a binary note dropped.
        bool img = (beforeSrc ?? afterSrc) is not null && !before.TooLarge && !after.TooLarge;

        return view with
        {
            BeforeImage = beforeSrc,
            AfterImage = afterSrc,
            Note = img && (before.Binary || after.Binary) ? null : view.Note,
        };
    }

    // HEAD's picture shows only when it has bytes that differ from the disk's.
    public static ChangeView OfFile(ChangeView view, string type, Blob head, Blob disk) => With(
        view, type,
        head?.Raw is not { } raw || (disk.Raw is { } now && raw.AsSpan().SequenceEqual(now)) ? Blob.Missing : head,
        disk);

    /// <summary>
    /// A blob without Raw bytes gives null, so that side shows no picture.
    /// </summary>
    internal static string Src(Blob blob, string type) =>
        blob.Raw is not { } raw
            ? null
            : $"data:{type};base64,{Convert.ToBase64String(raw)}";
}
