using System.Collections.Generic;

namespace Braneto.Desktop.Messaging;

internal static partial class ToPage
{
  // Recordings.

  /// <summary>A terminal's recording started or stopped; <see cref="Full"/> when it stopped at the size cap.</summary>
  internal sealed record RecStatus(string Id, bool Recording, string Path, bool Full = false) : IHostMessage
  {
    public static string Type => "rec:status";
  }

  /// <summary>A recording that couldn't start.</summary>
  internal sealed record RecFailed(string Id, string Error) : IHostMessage
  {
    public static string Type => "rec:failed";
  }

  /// <summary>The recordings folder's casts, newest first.</summary>
  internal sealed record Recordings(string Folder, IReadOnlyList<RecordingFile> Files) : IHostMessage
  {
    public static string Type => "rec:list";
  }

  /// <summary>A cast read back for the player, or why it couldn't be.</summary>
  internal sealed record RecLoaded(string Path, string? Cast, string? Error = null) : IHostMessage
  {
    public static string Type => "rec:loaded";
  }
}
