namespace Braneto.Desktop;

// One change as the pane shows it: the shell's own view of what the session did
// to `Path`, in the pane's own terms.
internal sealed record ChangeView(string Path, string Display, string Kind,
    string Before, string After, IReadOnlyList<int[]> Ops, int Added, int Removed,
    bool EolOnly, long BeforeSize, long AfterSize, int Edits, string Source,
    string? Note, string? Error, string? BeforeImage = null, string? AfterImage = null);

// One row in the pane's list of changed files.
internal sealed record ChangeItem(string Path, string Display, bool Outside, string Tool,
    DateTime At, int Edits, string Kind, int Added, int Removed);
