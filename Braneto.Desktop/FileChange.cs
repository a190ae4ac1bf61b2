namespace Braneto.Desktop;

// One file's change in a pane: what it was before the first change, before
// the latest one and after it, and how it came to be.
internal sealed class FileChange(string path, string tool)
{
    public string Path { get; } = path;

    // The tool of the latest change: "Edit", "Write", "Bash"...
    public string Tool { get; set; } = tool;

    public DateTime At { get; set; } = DateTime.UtcNow;

    public int Edits { get; set; }

    // The copy from before the first change; null when there is none.
    public Blob? First { get; set; }

    // The copy from before the latest change.
    public Blob? LastBefore { get; set; }

    // The copy after the latest change.
    public Blob? After { get; set; }

    // HEAD's version, read once when there is no copy from before.
    public Blob? Baseline { get; set; }

    // The line counts of First against After, while After is the latest.
    public LineDiff.Result? Counts { get; set; }

    // No copy was kept from before the first change.
    public bool BeforeUnknown { get; set; }

    // No copies are kept at all: the file on disk is what it is now, and HEAD
    // what it was.
    public bool Live { get; set; }

    // Why a copy is missing, for the preview to say.
    public string? Note { get; set; }

    // What changed it: "edit" for an agent's edit tool, "shell" for a command.
    public string? Source { get; set; }
}
