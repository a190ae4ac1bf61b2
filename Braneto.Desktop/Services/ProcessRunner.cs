using System.ComponentModel;
using System.Diagnostics;
using System.Text;

namespace Braneto.Desktop.Services;

/// <summary>
/// A tool that can't be started at all: missing, not executable.
/// </summary>
internal sealed class ProgramMissingException(string program, Win32Exception inner)
    : IOException($"{program} isn't on this computer.", inner)
{
    /// <summary>The name the tool was started under.</summary>
    public string Program { get; } = program;
}

/// <summary>A tool that took too long.</summary>
/// <remarks>
/// A timeout produces no exit code, so it is reported as this exception
/// rather than as a <see cref="ProcessResult"/>.
/// </remarks>
internal sealed class ProcessTimeoutException(string program)
    : IOException(program + " took too long.");

/// <summary>
/// Runs subprocesses without a shell, with a timeout and an output cap.
/// </summary>
internal sealed class ProcessRunner : IProcessRunner
{
/// <summary>How long a tool may take before it is killed.</summary>
/// <remarks>
/// Callers override the default per tool (see ProcessRequest.Timeout).
/// </remarks>
public static readonly TimeSpan DefaultTimeout = TimeSpan.FromSeconds(20);

/// <summary>How much output a tool may produce.</summary>
public const long DefaultMaxOutput = 64 * 1024 * 1024;

/// <summary>The pipe read granularity, both sides alike.</summary>
private const int ReadBuffer = 64 * 1024;

/// <summary>The stderr characters kept; the tail of a long one is noise.</summary>
internal const int MaxErrorChars = 1024 * 1024;

/// <inheritdoc/>
public ProcessResult Run(ProcessRequest request) =>
    RunAsync(request).GetAwaiter().GetResult();

/// <inheritdoc/>
public async Task<ProcessResult> RunAsync(
    ProcessRequest request, CancellationToken cancel = default)
{
    using var process = Start(request);

    var error = ReadErrorAsync(process.StandardError, MaxErrorChars);

    using var timeout = CancellationTokenSource
        .CreateLinkedTokenSource(cancel);
    timeout.CancelAfter(request.Timeout);

    try
    {
        var reading = ReadOutputAsync(
            process.StandardOutput.BaseStream,
            request.MaxOutputBytes,
            request.DoneWhen,
            timeout.Token);

        // Input goes in while output is read, as bytes and then as text. A
        // request with a DoneWhen keeps stdin open, since the tool answers
        // without exiting.
        if (request.InputBytes is { } bytes)
        {
            await process.StandardInput.BaseStream
                .WriteAsync(bytes, timeout.Token).ConfigureAwait(false);

            await process.StandardInput.BaseStream.FlushAsync(timeout.Token)
                .ConfigureAwait(false);
        }

        if (request.Input is { } text)
        {
            await process.StandardInput.WriteAsync(
                text.AsMemory(), timeout.Token).ConfigureAwait(false);
            await process.StandardInput.FlushAsync(timeout.Token)
                .ConfigureAwait(false);
        }

        if (request.DoneWhen is null)
        {
            process.StandardInput.Close();
        }

        var (output, truncated, done) = await reading.ConfigureAwait(false);

        if (truncated || done)
        {
            Kill(process);
        }

        // The tool answered. Whether it then idles or lingers, the
        // caller asked what it said; there is no exit to wait for.
        if (done)
        {
            return new ProcessResult(0, output, "", false);
        }

        await process.WaitForExitAsync(timeout.Token).ConfigureAwait(false);

        var exitCode = process.ExitCode;
        var diagnostics = await error.ConfigureAwait(false);

        return new ProcessResult(
            exitCode, output, diagnostics, truncated);
    }
    catch (OperationCanceledException)
    {
        // The linked token covers both the caller's cancellation and the
        // process timeout. The process goes either way; only the caller's
        // own cancellation is passed on as a cancellation.
        Kill(process);

        if (cancel.IsCancellationRequested)
        {
            throw;
        }

        throw new ProcessTimeoutException(
            Path.GetFileNameWithoutExtension(request.File));
    }
}

/// <summary>
/// Starts the process.
/// </summary>
/// <remarks>
/// A program that can't be started is reported as
/// <see cref="ProgramMissingException"/>. There is no shell here - no
/// quoting to get wrong, no wildcard expansion.
/// </remarks>
private static Process Start(ProcessRequest request)
{
    var start = new ProcessStartInfo(request.File)
    {
        UseShellExecute = false,
        CreateNoWindow = true,
        RedirectStandardInput = true,
        RedirectStandardOutput = true,
        RedirectStandardError = true,
        StandardErrorEncoding = Encoding.UTF8,
        WorkingDirectory = request.WorkingDirectory ?? "",
    };

    // A raw command line is passed through untouched; otherwise each
    // argument is passed on its own.
    if (request.CommandLine is { } raw)
    {
        start.Arguments = raw;
    }
    else
    {
        foreach (var argument in request.Arguments)
        {
            start.ArgumentList.Add(argument);
        }
    }

    // Without an Environment the process inherits the app's environment.
    foreach (var (name, value) in
        request.Environment ?? new Dictionary<string, string>())
    {
        start.Environment[name] = value;
    }

    try
    {
        return Process.Start(start)
            ?? throw new IOException(
                request.File + " couldn't start.");
    }
    catch (Win32Exception e)
    {
        throw new ProgramMissingException(
            Path.GetFileNameWithoutExtension(request.File), e);
    }
}

/// <summary>
/// Reads stdout until the tool closes it, it passes what the caller
/// can hold, or the caller's predicate says it has answered.
/// </summary>
private static async Task<(byte[] Output, bool Truncated, bool Done)>
    ReadOutputAsync(
        Stream stdout, long maxBytes, Func<byte[], bool>? doneWhen,
        CancellationToken cancel)
{
    using var output = new MemoryStream();
    var buffer = new byte[ReadBuffer];

    while (true)
    {
        var n = await stdout.ReadAsync(buffer, cancel).ConfigureAwait(false);

        if (n <= 0)
        {
            return (output.ToArray(), false, false);
        }

        if (output.Length + n > maxBytes)
        {
            // What fits so far, and no more reads: a tool that never
            // stops writing is stopped, not waited on.
            return (output.ToArray(), true, false);
        }

        output.Write(buffer, 0, n);

        // The caller's predicate decides the tool has answered.
        if (doneWhen?.Invoke(output.ToArray()) == true)
        {
            return (output.ToArray(), false, true);
        }
    }
}

/// <summary>
/// Reads stderr to its end, keeping the first <paramref name="maxChars"/>.
/// </summary>
internal static async Task<string> ReadErrorAsync(
    TextReader stderr, int maxChars)
{
    var kept = new StringBuilder();
    var buffer = new char[ReadBuffer];
    int n;

    while ((n = await stderr.ReadAsync(buffer, CancellationToken.None)
        .ConfigureAwait(false)) > 0)
    {
        var room = maxChars - kept.Length;

        if (room > 0)
        {
            kept.Append(buffer, 0, Math.Min(room, n));
        }
    }

    return kept.ToString();
}

/// <summary>
/// Makes the process go away, descendants with it.
/// </summary>
private static void Kill(Process process)
{
    try
    {
        process.Kill(entireProcessTree: true);
    }
    catch (Exception e) when (e is InvalidOperationException
        or Win32Exception)
    {
        // Already gone, or never started.
    }
}
}
