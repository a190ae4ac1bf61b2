using System.Collections.Concurrent;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Text;

namespace Braneto.Desktop;

/// <summary>
/// tmux control mode (`tmux -CC` and friends): the command pipe, a reader that
/// pumps its stdout to one callback, and an exit watch. Standard error is
/// folded into the stream as a %braneto-stderr line, its newlines flattened
/// to spaces.
/// </summary>
internal sealed class TmuxClient : IDisposable
{
    private const int ReadSize = 16 * 1024;
    private readonly Process _process;
    private readonly StreamWriter _input;

    private TmuxClient(Process process)
    {
        _process = process;
        // No BOM, so the first command tmux reads isn't prefixed with one. AutoFlush sends each
        // command as soon as it is written, and "\n" keeps Windows from ending lines with "\r\n".
        _input = new StreamWriter(
            process.StandardInput.BaseStream, new UTF8Encoding(false))
        { AutoFlush = true, NewLine = "\n" };
    }

    /// <summary>
    /// Spawns the command line and starts both pumps. <paramref name="exited"/>
    /// fires once with the exit code.
    /// </summary>
    public static TmuxClient Start(
        string commandLine, Action<string> output, Action<int> exited)
    {
        // Example: `"C:\Tools\tmux.exe" -CC` gives that path as the executable and "-CC" as the
        // arguments, which go to ProcessStartInfo unsplit.
        var (file, rawArguments) = Split(commandLine);
        var start = new ProcessStartInfo(file, rawArguments)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            StandardOutputEncoding = Encoding.UTF8,
            StandardErrorEncoding = Encoding.UTF8,
        };
        var process = Process.Start(start)
            ?? throw new IOException($"{file} didn't start.");
        var client = new TmuxClient(process);

        // Each stream is read on its own thread, so a full stderr pipe can't stall stdout, or the
        // reverse. Both feed the same output callback, which therefore gets calls from two
        // threads.
        new Thread(() => Pump(process.StandardOutput, output))
        { IsBackground = true, Name = "tmux-out" }.Start();
        new Thread(() => Pump(
            process.StandardError,
            text => output("%braneto-stderr "
                + text.Replace('\n', ' ') + "\n")))
        { IsBackground = true, Name = "tmux-err" }.Start();

        // Exited is only raised once this is set.
        process.EnableRaisingEvents = true;
        process.Exited += (_, _) => exited(process.ExitCode);
        return client;
    }

    private static void Pump(StreamReader reader, Action<string> output)
    {
        var buffer = new char[ReadSize];
        try
        {
            int read;
            // Read returns 0 only at end of stream, which ends the thread. Chunks follow no line
            // boundaries, so one tmux line can arrive split across two calls.
            while ((read = reader.Read(buffer, 0, buffer.Length)) > 0)
            {
                output(new string(buffer, 0, read));
            }
        }
        catch (Exception exception) when (
            exception is IOException or ObjectDisposedException)
        {
            // The process is gone or was disposed; the exit watch reports the end.
        }
    }

    /// <summary>
    /// A command line into an executable and a raw argument string, keeping
    /// a quoted executable path with spaces whole.
    /// </summary>
    internal static CommandParts Split(string commandLine)
    {
        var trimmed = commandLine.Trim();
        if (trimmed.StartsWith('"'))
        {
            // An unclosed quote, as in `"tmux -C`, makes the whole rest the executable, with no
            // arguments.
            var close = trimmed.IndexOf('"', 1);
            if (close >= 0)
            {
                return new CommandParts(
                    trimmed[1..close], trimmed[(close + 1)..].Trim());
            }

            return new CommandParts(trimmed.Trim('"'), "");
        }

        var space = trimmed.IndexOf(' ');
        return space >= 0
            ? new CommandParts(trimmed[..space], trimmed[(space + 1)..].Trim())
            : new CommandParts(trimmed, "");
    }

    /// <summary>
    /// A command into the client's command pipe, ended with a newline; a
    /// pipe that is already closed swallows it.
    /// </summary>
    public void Write(string text)
    {
        try
        {
            // tmux reads one command per line, so the newline is added only when the text lacks
            // one.
            _input.Write(text.EndsWith('\n') ? text : text + "\n");
        }
        catch (Exception exception) when (
            exception is IOException or ObjectDisposedException)
        {
            // The process is gone or was disposed.
        }
    }

    /// <summary>
    /// Ends the client together with its whole process tree.
    /// </summary>
    public void Dispose()
    {
        try
        {
            // The process can still exit between this check and Kill; the catch below covers that.
            if (!_process.HasExited)
            {
                _process.Kill(entireProcessTree: true);
            }
        }
        catch (Exception exception) when (
            exception is InvalidOperationException or Win32Exception)
        {
            // Already exited, or never owned by us to end.
        }

        _process.Dispose();
    }
}
