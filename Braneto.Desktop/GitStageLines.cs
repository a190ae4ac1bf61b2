/*
 * Lets a caller stage, unstage or discard chosen changed lines of one file, but only while the
 * file's diff still matches the one recorded by Remember for the same runner identity, root, path
 * and side. Apply reads the diff again and checks that the file is a modified regular text file.
 * Pick then builds the new text, which either overwrites the working file (discard, after a
 * snapshot) or is stored as a blob that the index entry is pointed at. The diff is compared once
 * more just before each write, and a preview is removed after a successful Apply, so each Remember
 * serves one Apply.
 */
using System.Collections.Concurrent;

namespace Braneto.Desktop;

/// Stages, unstages or discards selected changed lines of a file, checked against the diff that was last shown for it.
internal static class GitStageLines
{
    /// <summary>
    /// When this many previews are held, Remember clears all of them rather than evicting one, so
    /// an older preview can vanish and its Apply then fails with the "changed" message.
    /// </summary>
    private const int MaxPreviews = 100;
    private const string Changed = "The file changed. Look again.";
    private static readonly ConcurrentDictionary<(string Host, string Root, string File, string Side), GitLinePreview> Previews = new();

    public static void Remember(string root, GitDiffTarget target, GitRunner git, ChangeView view, long maxBytes)
    {
        // Only staged and unstaged diffs are remembered, so Apply can never find a preview for
        // another side.
        if (target.Side is not ("staged" or "unstaged")) { return; }
        var previews = Previews;
        if (previews.Count >= MaxPreviews) { previews.Clear(); }
        previews[(git.Identity, root, target.Path, target.Side)] = new(view, maxBytes);
    }

    public static GitActionDone Apply(string root, string path, string side, string action,
        IReadOnlyList<int> removed, IReadOnlyList<int> added, GitRunner git)
    {
        var file = git.CheckPath(root, path);
        // Unstage needs side "staged", while stage and discard need "unstaged".
        if (!StageLineActions.All.Contains(action) || (action == "unstage" ? side != "staged" : side != "unstaged")) { throw new ArgumentException("That action doesn't apply to this side."); }
        var previews = Previews;
        // A missing preview is reported the same way as a changed file, so the user is asked to
        // look again.
        if (!previews.TryGetValue((git.Identity, root, file, side), out var preview)) { throw new InvalidOperationException(Changed); }
        var live = GitView.Diff(root, new(file, null, side, null), preview.MaxBytes, git);
        if (live.Before != preview.View.Before || live.After != preview.View.After) { throw new InvalidOperationException(Changed); }
        Check(root, file, live, git);
        // Forward (stage) starts from before and applies the chosen changes. Unstage and discard
        // start from after and revert the chosen ones, so the result keeps every unchosen change.
        var text = Pick(live.Before!, live.After!, removed ?? [], added ?? [], action == "stage");
        string? undo = null;
        if (action == "discard")
        {
            undo = GitSnapshots.Before(root, "beforeDiscard", git);
            // The diff is checked again after the snapshot so that a change made while it was
            // taken is not overwritten.
            EnsureSame(root, file, side, live, preview.MaxBytes, git);
            var bytes = git.ReadFile(root, file, preview.MaxBytes).Bytes ?? throw new InvalidOperationException(Changed);
            git.WriteFile(root, file, Blob.EncodeLike(bytes, text));
        }
        else
        {
            // The mode is the first field of ls-files --stage and is reused below, so update-index
            // keeps the file's mode.
            var mode = GitView.Text(git, root, "ls-files", "--stage", "--", file).Split(' ', 2)[0];
            var index = git.Run(root, ["cat-file", "blob", GitCommands.Object("", file)]);
            var replacement = System.Text.Encoding.UTF8.GetString(git.WithInput(root,
                ["hash-object", "-w", "--path=" + file, "--stdin"], null, null, Blob.EncodeLike(index, text))).Trim();
            EnsureSame(root, file, side, live, preview.MaxBytes, git); // never overwrite a concurrent change
            // --cacheinfo points the index entry at the new blob without touching the working
            // file.
            git.Run(root, ["update-index", "--cacheinfo", mode, replacement, file]);
        }
        previews.TryRemove((git.Identity, root, file, side), out _);
        return new(true, undo);
    }

    private static void EnsureSame(string root, string file, string side, ChangeView expected, long maxBytes, GitRunner git)
    {
        var c = GitView.Diff(root, new(file, null, side, null), maxBytes, git);
        if (c.Before != expected.Before || c.After != expected.After) { throw new InvalidOperationException(Changed); }
    }

    private static void Check(string root, string file, ChangeView view, GitRunner git)
    {
        var status = GitView.Status(root, git);
        var entries = status.Staged.Concat(status.Unstaged).Concat(status.Untracked)
            .Concat(status.Conflicted).Where(f => f.Path == file).ToList();
        // Refuses a file that has a note, a missing side, an earlier path (a rename) or any status
        // entry other than "M".
        if (view.Note is not null || view.Before is null || view.After is null ||
            entries.Any(f => f.OldPath is not null || f.Status != "M"))
        {
            throw new InvalidOperationException("Pick lines only in modified text files. Use a whole-file action for this file.");
        }
        var mode = GitView.Text(git, root, "ls-files", "--stage", "--", file).Split(' ', 2)[0];
        // Only the two regular-file modes pass, so symlinks and submodules are refused.
        if (mode is not ("100644" or "100755")) { throw new InvalidOperationException("Pick lines only in regular files."); }
        if (git is LocalGitRunner) { GitSnapshots.CheckFile(root, file); }
    }

    /// <summary>
    /// b and a are zero-based positions in before and after, while the numbers in removed and added
    /// are one-based (b + 1, a + 1). Example, forward: before "x\ny\n", after "x\nz\n", removed
    /// [2], added [] gives "x\n", since y is dropped and the unselected z is left out.
    /// </summary>
    internal static string Pick(string before, string after, IReadOnlyList<int> removed, IReadOnlyList<int> added, bool forward)
    {
        var oldLines = LineDiff.Lines(before); var newLines = LineDiff.Lines(after);
        var old = removed.ToHashSet(); var @new = added.ToHashSet();
        var output = new List<string>();
        var source = forward ? before : after;
        // Uses CRLF if the starting side contains any CRLF, otherwise LF. Lines taken from the
        // other side are converted to it.
        var eol = source.Contains("\r\n", StringComparison.Ordinal) ? "\r\n" : "\n";
        int b = 0, a = 0;
        foreach (var run in LineDiff.Diff(before, after).Runs)
        {
            for (var i = 0; i < run.Count; i++)
            {
                if (run.Kind == DiffOpKind.Equal) { output.Add(forward ? Line(oldLines, b, before) : Line(newLines, a, after)); b++; a++; }
                else if (run.Kind == DiffOpKind.Delete)
                {
                    var selected = old.Remove(b + 1);
                    if (forward != selected) { output.Add(forward ? Line(oldLines, b, before) : ConvertEnding(Line(oldLines, b, before), eol)); }
                    b++;
                }
                else
                {
                    var selected = @new.Remove(a + 1);
                    if (forward == selected) { output.Add(forward ? ConvertEnding(Line(newLines, a, after), eol) : Line(newLines, a, after)); }
                    a++;
                }
            }
        }
        // A leftover number that is not a changed line, or an empty selection, is refused.
        if (old.Count > 0 || @new.Count > 0 || removed.Count + added.Count == 0)
        { throw new ArgumentException("Those line numbers aren't changes in this diff."); }
        // Appends the ending to any line except the last that lacks a newline, such as a side's
        // final line without a trailing newline that lands mid-output.
        return string.Concat(output.Select((line, i) => i < output.Count - 1 && !line.EndsWith('\n') ? line + eol : line));
    }

    private static string Line(string[] lines, int index, string text) =>
        lines[index] + (index < lines.Length - 1 || text.EndsWith('\n') ? "\n" : "");

    private static string ConvertEnding(string line, string ending) =>
        line.EndsWith('\n') ? line.TrimEnd('\r', '\n') + ending : line;
}
