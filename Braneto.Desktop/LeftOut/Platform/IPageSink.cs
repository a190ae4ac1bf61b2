using Braneto.Desktop.Messaging;

namespace Braneto.Desktop.Platform;

/// <summary>
/// The outbound half of a window's page channel, so a host can answer the
/// message it holds without knowing what carries it.
/// </summary>
internal interface IPageSink
{
    /// <summary>
    /// Takes text already serialized as JSON; the sink only carries it.
    /// </summary>
    void Send(string json);
}
