using System.Text.Json;

namespace Braneto.Desktop;

// Account-level plan limits a claude statusLine payload carries for subscriber sessions.
// `rate_limits` is absent on non-subscription sessions, and each window is independently
// optional.
internal sealed record PlanWindow(double Used, long? ResetsAt);
/// <summary>
/// A non-null PlanLimits can still hold two null windows, so check each one.
/// </summary>
internal sealed record PlanLimits(PlanWindow? FiveHour, PlanWindow? SevenDay);
