/*
 * Declares the message records the page sends for terminal recordings and the logging overlay.
 * Each record pairs its payload fields with a static Type string, such as "rec:start", that names
 * its message kind. Every parameter has a default, so any record can be built with no arguments.
 */
using System.Collections.Generic;

namespace Braneto.Desktop.Messaging;

internal static partial class FromPage
{
  // Recordings.
  internal sealed record RecStart(string Id = "", int Cols = RecStart.DefaultCols, int Rows = RecStart.DefaultRows,
    string? Title = null, string? Seed = null) : IPageMessage
  {
    /// <summary>
    /// When the page gives no size, Cols and Rows fall back to these constants, which gives an
    /// 80-by-24 grid.
    /// </summary>
    public const int DefaultCols = 80;
    public const int DefaultRows = 24;
    public static string Type => "rec:start";
  }

  internal sealed record RecStop(string Id = "") : IPageMessage
  {
    public static string Type => "rec:stop";
  }

  internal sealed record RecMark(string Id = "", string? Label = null) : IPageMessage
  {
    public static string Type => "rec:mark";
  }

  internal sealed record RecList() : IPageMessage
  {
    public static string Type => "rec:list";
  }

  internal sealed record RecLoad(string? Path = null) : IPageMessage
  {
    public static string Type => "rec:load";
  }

  internal sealed record RecReveal(string? Path = null) : IPageMessage
  {
    public static string Type => "rec:reveal";
  }

  // Logging overlay. `Workspace` names which workspace the surface targets.
  internal sealed record LogStart(string Id = "", string? Workspace = null, string? Name = null) : IPageMessage
  {
    public static string Type => "log:start";
  }

  internal sealed partial record LogLines(string Id = "", IReadOnlyList<string>? Lines = null) : IPageMessage
  {
    /// <summary>
    /// Lines defaults to null rather than an empty list, so an absent batch reads as null.
    /// </summary>
    public static string Type => "log:lines";
  }
}
