namespace Braneto.Desktop;

// One entry of the clipboard history: text or an image, optionally pinned.
internal sealed record Clip(
    string Id,
    string Kind,
    string Text,
    string Source,
    long At,
    bool Pinned = false,
    int Width = 0, int Height = 0, long Bytes = 0,
    string? Hash = null,
    bool? Folder = null);
