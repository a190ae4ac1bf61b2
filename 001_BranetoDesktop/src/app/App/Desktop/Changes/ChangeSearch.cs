namespace Braneto.Desktop;

// One hit: the file, its shown path, and the line that matched.

internal sealed record ChangeHit(string Path, string Display, bool Outside, int Line, string Text);
