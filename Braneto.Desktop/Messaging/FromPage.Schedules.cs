/*
 * Declares the page's schedule messages for saving a file for a run, reading a run's report and
 * forgetting runs, each named by its static Type string.
 */
using System.Collections.Generic;

namespace Braneto.Desktop.Messaging;

internal static partial class FromPage
{
  internal sealed record ScheduleSaveFile(string RunId = "", string Path = "", string Text = "") : IPageMessage
  {
    public static string Type => "schedule:save-file";
  }

  internal sealed record ScheduleReportRead(string? RequestId = null, string RunId = "") : IPageMessage
  {
    public static string Type => "schedule:report-read";
  }

  internal sealed record ScheduleForget(IReadOnlyList<string>? RunIds = null) : IPageMessage
  {
    public static string Type => "schedule:forget";
  }
}
