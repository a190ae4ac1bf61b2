using static Braneto.Desktop.Messaging.ToPage;

namespace Braneto.Desktop.Services;

/// <summary>
/// Asks the page before the main window closes: quit or stay.
/// </summary>
internal sealed class QuitGate : IDisposable
{
    /// <summary>How long the page gets to answer before the quit goes ahead.</summary>
    private static readonly TimeSpan DefaultAnswerWait =
        TimeSpan.FromSeconds(30);

    private readonly PageChannel _page;
    private readonly TimeSpan _answerWait;
    private readonly System.Threading.Lock _lock = new();
    private System.Threading.Timer? _wait;
    private Action? _quit;
    private volatile bool _quitting;

    public QuitGate(PageChannel page) : this(page, DefaultAnswerWait)
    {
    }

    internal QuitGate(PageChannel page, TimeSpan answerWait)
    {
        _page = page;
        _answerWait = answerWait;
    }

    /// <summary>Whether a close is under way and the prompt must stay out of its way.</summary>
    public bool Quitting => _quitting;

    /// <summary>Lets the next close through.</summary>
    /// <remarks>
    /// Once set, the close is not asked about again.
    /// </remarks>
    public void Allow() => _quitting = true;

    /// <summary>Asks the page, and closes for real once it answers "quit".</summary>
    /// <remarks>
    /// Unanswered within the wait, the quit goes ahead.
    /// </remarks>
    public void Ask(Action quit)
    {
        lock (_lock)
        {
            _quit = quit;
            _wait?.Dispose();

            _wait = new System.Threading.Timer(
                _ => Answer("quit"),
                null, _answerWait, System.Threading.Timeout.InfiniteTimeSpan);
        }

        _page.Post(new QuitAsk());
    }

    public void Answer(string answer)
    {
        Action? quit;

        lock (_lock)
        {
            _wait?.Dispose();
            _wait = null;

            if (answer != "quit")
            {
                if (answer == "stay")
                {
                    _quit = null;
                }

                return;
            }

            quit = _quit;
            _quit = null;
        }

        // Flag first, so the close this starts is let through.
        if (quit != null)
        {
            Allow();
            quit();
        }
    }

    /// <summary>Drops a wait that won't be used.</summary>
    public void Dispose()
    {
        lock (_lock)
        {
            _wait?.Dispose();
            _wait = null;
        }
    }
}
