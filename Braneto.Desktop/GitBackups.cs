/*
 * Creates, lists and restores backup refs under a fixed prefix, each named by creation time in
 * Unix milliseconds, a reason and a local branch. Take checks its inputs, then under a shared lock
 * picks an unused name, points it at the branch tip and deletes backups more than 30 days older.
 * List reads the refs with for-each-ref and Parse turns each one back into its fields. Restore
 * makes a new branch at a backup's commit.
 */
using System.Globalization;
namespace Braneto.Desktop;

/// <summary>Named recovery points, refs under refs/braneto/backups.</summary>
internal static class GitBackups
{
    static readonly Lock Gate = new();
    /// <summary>
    /// Splits a ref name into at most three parts, so a branch with slashes stays whole:
    /// "123/r/feature/x" gives "123", "r", "feature/x".
    /// </summary>
    const int BackupParts = 3;
    const string Prefix = "refs/braneto/backups/";
    const string RestoredSuffix = "-restored";

    public static string Take(string root, string branch, string reason,
        GitRunner git)
    {
        GitSnapshots.RequireLocal(git);
        // The reason must be a known backup event and the branch must be local.
        if (!BackupEvents.All.Contains(reason) || !GitView.Branches(root, git)
            .Any(b => !b.Remote && b.Name == branch))
            throw new ArgumentException("That branch isn't in the repository.");
        using var hold = Gate.EnterScope();
        var before = List(root, git);
        var at = DateTimeOffset.UtcNow;
        var id = Prefix + at.ToUnixTimeMilliseconds().ToString(CultureInfo.InvariantCulture)
            + "/" + reason + "/" + branch;
        // A backup made in the same millisecond moves forward 1 ms until its name is unused, so an
        // existing ref is not overwritten.
        while (before.Any(b => b.Id == id))
        {
            at = at.AddMilliseconds(1);
            id = Prefix + at.ToUnixTimeMilliseconds().ToString(CultureInfo.InvariantCulture)
                + "/" + reason + "/" + branch;
        }
        git.Run(root, ["update-ref", id, "refs/heads/" + branch]);
        foreach (var old in before.Where(b => DateTimeOffset.Parse(b.At,
            CultureInfo.InvariantCulture) < at.AddDays(-30)))
            git.Run(root, ["update-ref", "-d", old.Id]);
        return id;
    }

    /// <summary>The backup refs, newest first — the recovery log.</summary>
    public static IReadOnlyList<Backup> List(string root, GitRunner git)
    {
        GitSnapshots.RequireLocal(git);
        var output = GitView.Text(git, root, ["for-each-ref",
            "--format=%(refname)%00%(objectname)%00%(subject)", Prefix]);
        // All timestamps come out in "O" format with a +00:00 offset, so ordinal string order
        // matches time order.
        return output.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(Parse).OrderByDescending(b => b.At, StringComparer.Ordinal).ToList();
    }

    /// <summary>Parse one for-each-ref record.</summary>
    static Backup Parse(string line)
    {
        var fields = line.Split('\0');
        var label = fields[0][Prefix.Length..].Split('/', BackupParts);
        var at = DateTimeOffset.FromUnixTimeMilliseconds(
            long.Parse(label[0], CultureInfo.InvariantCulture));
        return new(fields[0], at.ToString("O", CultureInfo.InvariantCulture),
            label[1], label[2], fields[1], fields[2]);
    }

    /// <summary>Branch a point-in-time copy at a backup — the original branch stays where it is.</summary>
    public static BackupRestoreResult Restore(string root, string id, GitRunner git)
    {
        using var hold = Gate.EnterScope();
        var backup = List(root, git).FirstOrDefault(b => b.Id == id)
            ?? throw new ArgumentException("That backup isn't in the repository.");
        var branches = GitView.Branches(root, git).Where(b => !b.Remote)
            .Select(b => b.Name).ToHashSet(StringComparer.Ordinal);
        var name = backup.Branch;
        // Finds a free name: "x" taken gives "x-restored", then "x-restored-2", "x-restored-3" and
        // so on.
        for (var i = 1; branches.Contains(name); i++)
            name = backup.Branch + RestoredSuffix + (i == 1 ? "" : "-" + i.ToString(CultureInfo.InvariantCulture));
        git.Run(root, ["branch", name, backup.Hash]);
        return new(name);
    }
}
