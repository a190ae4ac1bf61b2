using Braneto.Desktop.Messaging;
using static Braneto.Desktop.Messaging.FromPage;
using static Braneto.Desktop.Messaging.ToPage;
using Braneto.Desktop.Platform;
using Braneto.Desktop.Services;

namespace Braneto.Desktop.Features;

/// <summary>
/// The Notepad's file side: opening and saving text through the file dialogs.
/// Saving to a known path writes without a dialog; Save as, or a note without a
/// path, asks for one.
/// </summary>
internal sealed class NotepadHandler(PageChannel page, IFileDialogs dialogs) : IMessageHandler
{
  private const long MaxBytes = 2 << 20; // 2 MB

  private const byte ByteOrderHigh = 0xFF, ByteOrderLow = 0xFE;
  private const int SniffBytes = 8000;
  private static readonly System.Collections.Generic.HashSet<string> PictureExtensions
    = new(System.StringComparer.OrdinalIgnoreCase)
      { ".png", ".jpg", ".jpeg", ".gif", ".bmp", ".webp", ".ico", ".tif", ".tiff", ".heic", ".avif", ".svgz" };

  public void Register(MessageRouter router)
  {
    router.On<NotepadSave>(SaveAsync);
    router.On<NotepadOpen>(m => OpenAsync(m.RequestId));
  }

  private async Task SaveAsync(NotepadSave message)
  {
    var file = message.Path;
    if (message.Ask || string.IsNullOrEmpty(file))
    {
      file = await dialogs.PickTextToSaveAsync(FileName(message.Name, file), Folder(file)).ConfigureAwait(false);
      if (file is null) { page.Post(new NotepadSaved(message.RequestId, null)); return; } // cancelled
    }
    try
    {
      AppPaths.WriteAtomically(file, message.Text);
      page.Post(new NotepadSaved(message.RequestId, file));
    }
    catch (Exception e) when (Storage.IsFileError(e))
    {
      page.Post(new NotepadSaved(message.RequestId, null, e.Message));
    }
  }

  private async Task OpenAsync(string requestId)
  {
    var file = await dialogs.PickTextToOpenAsync().ConfigureAwait(false);
    if (file is null) { page.Post(new NotepadOpened(requestId, null, null, null)); return; } // cancelled
    try
    {
      if (new FileInfo(file).Length > MaxBytes)
      {
        page.Post(new NotepadOpened(requestId, null, null, Path.GetFileName(file) + " is over 2 MB, too big for the Notepad."));
        return;
      }
      var bytes = await File.ReadAllBytesAsync(file).ConfigureAwait(false);
      var objection = NotText(file, bytes);
      if (objection is not null) { page.Post(new NotepadOpened(requestId, null, null, objection)); return; }

      using var reader = new StreamReader(new MemoryStream(bytes), detectEncodingFromByteOrderMarks: true);
      page.Post(new NotepadOpened(requestId, file, await reader.ReadToEndAsync().ConfigureAwait(false), null));
    }
    catch (Exception e) when (Storage.IsFileError(e))
    {
      page.Post(new NotepadOpened(requestId, null, null, e.Message));
    }
  }

  /// <summary>Why a picked file is not text to edit, or null when it is: a picture, or
  /// a file without a UTF-16 BOM that has a NUL byte in its first 8000 bytes. A clear
  /// message, not a blank page.</summary>
  private static string NotText(string file, byte[] bytes)
  {
    var name = Path.GetFileName(file);
    if (PictureExtensions.Contains(Path.GetExtension(file))) return name + " is an image. The Notepad opens text files only.";

    var byteOrdered = bytes.Length >= 2 && bytes[0] == ByteOrderHigh && bytes[1] == ByteOrderLow
      || bytes.Length >= 2 && bytes[0] == ByteOrderLow && bytes[1] == ByteOrderHigh;
    return byteOrdered || Array.IndexOf(bytes, (byte)0, 0, Math.Min(bytes.Length, SniffBytes)) < 0
      ? null
      : name + " isn't a text file. The Notepad opens text files only.";
  }

  private static string FileName(string name, string file)
  {
    if (!string.IsNullOrEmpty(file)) return Path.GetFileName(file);
    var safe = string.Concat((name ?? string.Empty).Split(Path.GetInvalidFileNameChars())).Trim();
    return (safe.Length > 0 ? safe : "Note") + ".txt";
  }

  private static string Folder(string file) => string.IsNullOrEmpty(file) ? null : Path.GetDirectoryName(file);
}
