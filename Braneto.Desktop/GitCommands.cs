/*
 * Holds the git subcommand, flag and ref spellings that other code combines into argument arrays,
 * plus Object() for revision:path names. Most are passed to git as they are; some are joined, such
 * as origin with RemotesPrefix and HEAD into refs/remotes/origin/HEAD, or a base, Range and a
 * branch ref into "main..feature".
 */
namespace Braneto.Desktop;

/// <summary>
/// The names every git invocation is spelled with, so that a typo fails the build rather than at runtime.
/// </summary>
static class GitCommands
{
    /// <summary>A tracked object addressed as <c>{revision}:{path}</c>.</summary>
    public static string Object(string revision, string path) => revision + ":" + path;

    public const string Short = "--short";
    public const string ListTree = "ls-tree";
    public const string NameOnly = "--name-only";
    public const string Stage = "--stage";
    public const string UpdateRef = "update-ref";
    /// <summary>
    /// This -d belongs to update-ref, where it removes a ref.
    /// </summary>
    public const string DeleteRef = "-d";
    public const string List = "list";
    public const string Porcelain = "--porcelain";
    public const string RemoveWorktree = "remove";
    public const string SymbolicRef = "symbolic-ref";
    /// <summary>
    /// Upper-case -D deletes a branch even if it is unmerged, unlike lower-case -d.
    /// </summary>
    public const string DeleteBranch = "-D";
    public const string Parent = "-p";
    public const string ListFiles = "ls-files";
    public const string Cached = "--cached";
    /// <summary>
    /// Sets a one-off name=value configuration for a single git call.
    /// </summary>
    public const string ConfigOption = "-c";
    public const string RootCommit = "--root";
    public const string Recursive = "-r";
    public const string Blob = "blob";
    /// <summary>
    /// Joins two revisions so that git selects commits reachable from the right side but not from
    /// the left.
    /// </summary>
    public const string Range = "..";
    public const string Verify = "--verify";
    public const string QuietLong = "--quiet";
    public const string Push = "push";
    /// <summary>
    /// With rev-parse, this resolves a path inside the repository's git directory, such as the
    /// PrePushHook path.
    /// </summary>
    public const string GitPath = "--git-path";
    public const string PrePushHook = "hooks/pre-push";
    public const string Program = "git";
    public const string DotGit = ".git";
    public const string GitIgnore = ".gitignore";
    public const string Head = "HEAD";
    public const string Status = "status";
    public const string Log = "log";
    public const string Show = "show";
    public const string Grep = "grep";
    public const string CatFile = "cat-file";
    public const string DiffTree = "diff-tree";
    public const string ForEachRef = "for-each-ref";
    public const string RevParse = "rev-parse";
    public const string RevList = "rev-list";
    public const string Add = "add";
    public const string Restore = "restore";
    public const string Remove = "rm";
    public const string Clean = "clean";
    public const string Switch = "switch";
    public const string Fetch = "fetch";
    public const string Worktree = "worktree";
    public const string Branch = "branch";
    public const string Remote = "remote";
    public const string Origin = "origin";

    public static class Options
    {
        /// <summary>
        /// "--" ends the options, so a later name that starts with a dash is read as a path or
        /// name; EndOfOptions does the same for revisions.
        /// </summary>
        public const string Paths = "--";
        public const string EndOfOptions = "--end-of-options";
        public const string NulTerminated = "-z";
        public const string Quiet = "-q";
        public const string Force = "--force";
        public const string Staged = "--staged";
        public const string ShowTopLevel = "--show-toplevel";
        public const string PorcelainV2 = "--porcelain=v2";
        public const string WithBranch = "--branch";
        public const string SizeOnly = "-s";
        public const string NoOptionalLocks = "--no-optional-locks";
        public const string GetUrl = "get-url";
        public const string ShowCurrent = "--show-current";
        public const string Create = "--create";
        public const string AllRemotes = "--all";
    }

    public static class Refs
    {
        public const string Heads = "refs/heads";
        public const string Remotes = "refs/remotes";
        public const string Tags = "refs/tags";
        /// <summary>
        /// Each prefix ends with a slash, so slicing by its length leaves the bare name:
        /// refs/heads/feature becomes feature.
        /// </summary>
        public const string HeadsPrefix = "refs/heads/";
        public const string RemotesPrefix = "refs/remotes/";
        public const string TagsPrefix = "refs/tags/";
    }
}
