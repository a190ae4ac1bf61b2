namespace Braneto.Desktop;

/// <summary>The history retention window.</summary>
internal static class Retention
{
    /// <summary>
    /// The oldest time the retention window keeps (the HistoryDays setting): 0
    /// keeps everything; a positive N keeps the last N days.
    /// </summary>
    public static long CutoffMs(int days) => days == 0 ? long.MinValue : DateTimeOffset.UtcNow.AddDays(-days).ToUnixTimeMilliseconds();
}
