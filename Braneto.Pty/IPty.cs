namespace Braneto.Pty;

/// <summary>A pseudoterminal with one process on it: its input and output, its size and its end.</summary>
public interface IPty : IDisposable
{
    int ProcessId { get; }
    Stream Input { get; }
    Stream Output { get; }

    /// <summary>The process' exit code, once it has ended.</summary>
    Task<int> Exited { get; }

    void Resize(int columns, int rows);
}
