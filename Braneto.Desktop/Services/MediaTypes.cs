namespace Braneto.Desktop.Services;

/// <summary>
/// The media-type and extension literals the desktop host serves and detects — the value
/// served in a `Content-Type` header, and the file extensions the same classification is
/// split across.
/// </summary>
internal static class MediaTypes
{
    /// <summary>
    /// Values carry no parameters. For example, `Utf8(Html)` gives `text/html; charset=utf-8` for a
    /// header.
    /// </summary>
    public const string PlainText = "text/plain";

    public const string Markdown = "text/markdown";

    public const string Html = "text/html";

    public const string JavaScript = "text/javascript";

    public const string Css = "text/css";

    public const string Json = "application/json";

    public const string Manifest = "application/manifest+json";

    public const string Svg = "image/svg+xml";

    public const string Png = "image/png";

    public const string Icon = "image/x-icon";

    public const string Woff2 = "font/woff2";

    public const string Woff = "font/woff";

    public const string Ttf = "font/ttf";

    public const string Binary = "application/octet-stream";

    /// <summary>
    /// The given media type, marked as UTF-8 text.
    /// </summary>
    public static string Utf8(string type) => type + "; charset=utf-8";

    /// <summary>
    /// Each extension keeps its leading dot, so it compares directly with a `Path.GetExtension`
    /// result.
    /// </summary>
    public static class Extensions
    {
        public const string Html = ".html";

        public const string JavaScript = ".js";

        /// <summary>
        /// JavaScript has two extensions here, `.js` and `.mjs`, but only one media-type literal.
        /// </summary>
        public const string Module = ".mjs";

        public const string Css = ".css";

        public const string Json = ".json";

        public const string Manifest = ".webmanifest";

        public const string Svg = ".svg";

        public const string Png = ".png";

        public const string Icon = ".ico";

        public const string Woff2 = ".woff2";

        public const string Woff = ".woff";

        public const string Ttf = ".ttf";

        /// <summary>
        /// `.txt` and `.md` pair with `PlainText` and `Markdown`.
        /// </summary>
        public const string Text = ".txt";

        public const string Markdown = ".md";
    }
}
