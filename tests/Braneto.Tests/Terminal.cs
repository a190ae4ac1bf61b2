using System.Text;
using Braneto.Pty;

namespace Braneto.Tests;

/// <summary>A pseudo-terminal under test: what it printed so far, and waiting for text to show.</summary>
internal sealed class Terminal : IDisposable
{
    private readonly StringBuilder _seen = new();
    public IPty Pty { get; }

    public Terminal(PtyOptions options)
    {
        Pty = PseudoTerminal.Start(options);
        new Thread(() =>
        {
            var buffer = new byte[4096];
            try
            {
                int read;
                while ((read = Pty.Output.Read(buffer)) > 0)
                    lock (_seen) _seen.Append(Encoding.UTF8.GetString(buffer, 0, read));
            }
            catch (Exception e) when (e is IOException or ObjectDisposedException) { }
        }) { IsBackground = true }.Start();
    }

    public string Seen { get { lock (_seen) return _seen.ToString(); } }

    public void Type(string text)
    {
        Pty.Input.Write(Encoding.UTF8.GetBytes(text));
        Pty.Input.Flush();
    }

    public void WaitFor(string text)
    {
        var deadline = DateTime.UtcNow.AddSeconds(20);
        while (!Seen.Contains(text))
        {
            if (DateTime.UtcNow > deadline) throw new TimeoutException($"'{text}' never showed; the terminal has: {Seen}");
            Thread.Sleep(20);
        }
    }

    public void Dispose() => Pty.Dispose();
}
