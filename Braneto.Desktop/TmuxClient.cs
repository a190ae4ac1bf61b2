using System.Diagnostics;
using System.Text;

namespace Braneto.Desktop;

/// <summary>A command line split into the program and the rest.</summary>
internal readonly record struct CommandParts(string File, string Arguments);

/// <summary>
/// One persistent <c>tmux -CC</c> client per terminal, with its protocol lines as events
/// (spec/terminals.md 4, 17.4).
/// </summary>
internal sealed class TmuxClient : IDisposable
{
  private const int ReadSize = 16 * 1024;

  private readonly Process _process;
  private readonly StreamWriter _input;

  private TmuxClient(Process process)
  {
    _process = process;
    // No byte-order mark ahead of the first command; AutoFlush and a bare \n send each line at
    // once with Unix line endings.
    _input = new StreamWriter(process.StandardInput.BaseStream, new UTF8Encoding(false))
    {
      AutoFlush = true,
      NewLine = "\n",
    };
  }

  /// <summary>
  /// Launches the tmux command line (already expanded with the session name), splitting it on
  /// the process boundary: the program path is quoted when it must be, the arguments are the
  /// rest. Protocol output goes out through <paramref name="output"/>; stderr is forwarded
  /// too.
  /// </summary>
  public static TmuxClient Start(string commandLine, Action<string> output, Action<int> exited)
  {
    var (file, args) = Split(commandLine);

    var info = new ProcessStartInfo(file, args)
    {
      UseShellExecute = false,
      CreateNoWindow = true,
      RedirectStandardInput = true,
      RedirectStandardOutput = true,
      RedirectStandardError = true,
      StandardOutputEncoding = Encoding.UTF8,
      StandardErrorEncoding = Encoding.UTF8,
    };

    var process = Process.Start(info) ?? throw new IOException($"{file} didn't start.");
    var client = new TmuxClient(process);

    new Thread(() => Pump(process.StandardOutput, output)) { IsBackground = true, Name = "tmux-out" }.Start();

    // Stderr joins the same output as one prefixed line per chunk, its newlines flattened, so the
    // protocol reader sees it as a single extra line kind.
    new Thread(() => Pump(process.StandardError, text => output($"%braneto-stderr {text.Replace('\n', ' ')}\n")))
    {
      IsBackground = true,
      Name = "tmux-err",
    }.Start();

    // Without this, Exited never fires.
    process.EnableRaisingEvents = true;
    process.Exited += (_, _) => exited(process.ExitCode);

    return client;
  }

  private static void Pump(StreamReader reader, Action<string> output)
  {
    var chars = new char[ReadSize];

    try
    {
      int count;

      while ((count = reader.Read(chars, 0, chars.Length)) > 0)
      {
        output(new string(chars, 0, count));
      }
    }
    catch (Exception e) when (e is IOException or ObjectDisposedException)
    {
      // The process was stopped on purpose; exit is its own event.
    }
  }

  internal static CommandParts Split(string commandLine)
  {
    var trimmed = commandLine.Trim();

    // A quoted path may hold spaces: "C:\Program Files\tmux\tmux.exe" -CC attach gives that path
    // and "-CC attach"; an unclosed quote makes the whole line the path.
    if (trimmed.StartsWith('"'))
    {
      var end = trimmed.IndexOf('"', 1);

      return end < 0
        ? new CommandParts(trimmed.Trim('"'), "")
        : new CommandParts(trimmed[1..end], trimmed[(end + 1)..].Trim());
    }

    // Unquoted lines split at the first space, so "tmux -CC new -A -s work" gives "tmux" and "-CC
    // new -A -s work"; an empty line gives two empty strings.
    var space = trimmed.IndexOf(' ');

    return space < 0
      ? new CommandParts(trimmed, "")
      : new CommandParts(trimmed[..space], trimmed[(space + 1)..].Trim());
  }

  /// <summary>Types a line of commands into the client (e.g. <c>new-session ...</c>).</summary>
  public void Write(string text)
  {
    try
    {
      // One line at a time, so a late answer can't pair with something else (terminals.md 17.4).
      _input.Write(text.EndsWith('\n') ? text : text + "\n");
    }
    catch (Exception e) when (e is IOException or ObjectDisposedException)
    {
      // The client has exited; exit is its own event.
    }
  }

  /// <summary>Kills the client process tree; the server, and every shell in it, survives.</summary>
  public void Dispose()
  {
    try
    {
      // Killing an exited process throws; the catch below covers one that exits after this check.
      if (!_process.HasExited)
      {
        _process.Kill(entireProcessTree: true);
      }
    }
    catch (Exception e) when (e is InvalidOperationException or System.ComponentModel.Win32Exception)
    {
      // Already gone.
    }

    // Releases the process handle even when Kill failed.
    _process.Dispose();
  }
}
