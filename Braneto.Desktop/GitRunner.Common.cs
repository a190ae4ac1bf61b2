using Braneto.Desktop.Services;

namespace Braneto.Desktop;

abstract partial class GitRunner
{
    /// <summary>Runs git with the arguments written out: stdout, or GitFailedException.</summary>
    public byte[] Run(string root, params string[] args) => Run(root, (IReadOnlyList<string>)args);

    /// <summary><see cref="Write(string, IReadOnlyList{string}, TimeSpan)"/> within the usual time a tool gets.</summary>
    public string Write(string root, IReadOnlyList<string> args) => Write(root, args, ProcessRunner.DefaultTimeout);

    /// <summary><paramref name="path"/> as a path inside the repository, or ArgumentException: relative, with
    /// no empty, <c>.</c> or <c>..</c> part; a folder may end in one /, as git lists an untracked repository.</summary>
    public virtual string CheckPath(string root, string path) =>
        string.IsNullOrEmpty(path) || (path.EndsWith('/') ? path[..^1] : path).Split('/', '\\').Any(OutsideParts.Contains)
            ? throw new ArgumentException("That path isn't in the repository.")
            : path;
}
