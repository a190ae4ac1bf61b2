/*
 * Reports each work tree's branch, detached state, upstream, ahead/behind counts, number of
 * changed entries and last commit summary, built from porcelain v2 status and git log output.
 * Results are cached per root, with case-insensitive keys, for four seconds. The cache also holds
 * the null that follows an IOException, so a failing lookup is not retried within that window
 * unless force is set.
 */
using System.Collections.Concurrent;
using Braneto.Desktop.Services;

namespace Braneto.Desktop;

internal sealed record GitState(string Root, string? Branch, bool Detached, int Changed, int Ahead, int Behind,
	string? Upstream, string? LastCommit);

internal sealed record GitFolderState(string Folder, GitState State);

internal sealed partial class GitStatus
{
	public const int MaxFolders = 40;

	private static readonly TimeSpan Fresh = TimeSpan.FromSeconds(4.0);
	private static readonly string[] StatusCommand = ["--no-optional-locks", "status", "--porcelain=v2", "--branch", "--untracked-files=normal"];
	private static readonly string[] LastCommitCommand = ["log", "-1", "--format=%h %s"];
	private readonly ConcurrentDictionary<string, (DateTime At, GitState? State)> _cache;
	private LocalGit _git;

	public GitStatus(LocalGit git)
	{ _git = git; _cache = new(StringComparer.OrdinalIgnoreCase); }

	// Null unless the folder is inside a work tree.
	public GitState? Of(string folder, bool force = false)
	{
		var root = RootOf(folder);
		if (root is null) { return null; }
		if (!force && _cache.TryGetValue(root, out var hit) && DateTime.UtcNow - hit.At < Fresh)
		{ return hit.State; }
		GitState? state;
		try
		{
			var status = _git.Text(root, StatusCommand);
			string? last = null;
			// A failure reading the last commit leaves it null while the status is still used.
			try { last = _git.Text(root, LastCommitCommand); }
			catch (IOException) { }
			state = Parse(root, status, last);
		}
		catch (IOException) { state = null; } // git missing or the folder vanished
		_cache[root] = (DateTime.UtcNow, state);
		return state;
	}

	public static GitState Parse(string root, string porcelain, string? lastCommit)
	{
		var header = new GitOutput.StatusHeader();
		int changed = 0;
		foreach (var entry in porcelain.Split('\n'))
		{
			var line = entry.TrimEnd('\r');
			// StatusHeader consumes the branch header lines. Any other line counts as a change
			// only if IsFileEntry accepts it.
			if (!header.Read(line) && GitOutput.IsFileEntry(line)) { changed++; }
		}
		return new(root, header.ShownBranch, header.Detached, changed, header.Ahead,
			header.Behind, header.Upstream, string.IsNullOrWhiteSpace(lastCommit) ? null : lastCommit);
	}
}
