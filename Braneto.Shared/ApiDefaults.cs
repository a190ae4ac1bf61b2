namespace Braneto.Shared;

/// <summary>Defaults applied when a request omits an optional value.</summary>
internal static class ApiDefaults
{
    /// <summary>
    /// Applied when a history request omits its limit.
    /// </summary>
    public const int HistoryLimit = 30;
}
