using Braneto.Desktop.Platform;

namespace Braneto.Desktop.Services;

// What a child process is started with, and the bounds its run is held to.
internal sealed record ProcessRequest(string File, IReadOnlyList<string> Arguments)
{
    /// <summary>
    /// Redeclaring the positional parameters as `init` properties lets initializers and `with`
    /// replace them.
    /// </summary>
    public string File { get; init; } = File;

    public IReadOnlyList<string> Arguments { get; init; } = Arguments;

    public string CommandLine { get; init; }

    public string WorkingDirectory { get; init; }

    public IReadOnlyDictionary<string, string> Environment { get; init; }

    public TimeSpan Timeout { get; init; } = ProcessRunner.DefaultTimeout;

    /// <summary>
    /// The default is 64 × 1024 × 1024 = 67,108,864 bytes. It is a `long`, so limits can pass `int`
    /// range.
    /// </summary>
    public long MaxOutputBytes { get; init; } = 64L * 1024 * 1024;

    public string Input { get; init; }

    public byte[] InputBytes { get; init; }

    public Func<byte[], bool> DoneWhen { get; init; }
}
