using System;

namespace Braneto.Desktop.Features;

// A clock that fires on an exact boundary. The real one owns a Windows timer thread and a
// cross-thread dispatch; all the arithmetic lives behind this interface, pure and tested.
internal interface IRepeating : IDisposable
{
    // Starts a repeating timer. Does not fire immediately; calling Start twice stops the first.
    void Start(TimeSpan every);

    /// <summary>
    /// Ends the repeating timer Start began; separate from Dispose, which IDisposable adds.
    /// </summary>
    void Stop();
}
