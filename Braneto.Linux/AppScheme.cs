using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Photino.NET;
using SIO = System.IO;
using Braneto.Desktop;

namespace Braneto.Linux;

// The webview fetches pages from this custom scheme instead of file://, which cannot work: the
// import map and the svelte chunks are ES modules, and Chromium refuses modules on file:// (CORS).
internal static class AppScheme
{
    public const string Scheme = "app";
    public const string IndexPage = "index.html";

    // WPF rounds the corners itself on Windows 11; under Linux the renderer has to round the view.
    private const string RoundCorners = "round";

    private static readonly string Root = AppPaths.WebRoot;

    private static readonly Dictionary<string, string> Types = new(StringComparer.OrdinalIgnoreCase)
    {
        [".html"] = "text/html",
        [".js"] = "text/javascript",
        [".mjs"] = "text/javascript",
        [".css"] = "text/css",
        [".json"] = "application/json",
        [".svg"] = "image/svg+xml",
        [".png"] = "image/png",
        [".ico"] = "image/x-icon",
        [".woff2"] = "font/woff2",
        [".woff"] = "font/woff",
        [".ttf"] = "font/ttf",
        [".txt"] = "text/plain",
        [".md"] = "text/markdown",
    };

    public static SIO.Stream? Serve(string url, ThemeWindowColors colors, out string contentType)
    {
        contentType = "text/plain";
        var path = Uri.TryCreate(url, UriKind.Absolute, out var uri)
            ? Uri.UnescapeDataString(uri.AbsolutePath).TrimStart('/')
            : "";
        // An empty path serves the index page. GetFullPath folds any ".." segments, so the check
        // below sees the real target.
        var full = Path.GetFullPath(Path.Combine(Root, path.Length == 0 ? IndexPage : path));

        // The trailing separator stops a sibling folder whose name merely starts with Root's name
        // from passing. Anything outside Root, or missing, yields null.
        if (!full.StartsWith(Root + Path.DirectorySeparatorChar, StringComparison.Ordinal) || !File.Exists(full))
            return null;

        // The extension lookup ignores case, and unknown types are sent as raw bytes.
        contentType = Types.GetValueOrDefault(Path.GetExtension(full), "application/octet-stream");
        if (full == Path.Combine(Root, IndexPage))
        {
            var rounded = OperatingSystem.IsLinux() ? $" data-corners=\"{RoundCorners}\"" : "";
            // Only a bare "<html>" tag is rewritten; a tag that already carries attributes gets no
            // theme.
            var page = File.ReadAllText(full)
                .Replace("<html>",
                    $"<html data-theme=\"{(colors.Light ? "light" : "dark")}\"{rounded}" +
                    $" style=\"--bg:{colors.Background};--text:{colors.Text};--accent:{colors.Accent}\">");
            return new MemoryStream(Encoding.UTF8.GetBytes(page));
        }
        return File.OpenRead(full);
    }
}
