using System.Text.Json;
using static Braneto.Desktop.Messaging.FromPage;
using static Braneto.Desktop.Messaging.ToPage;
using Braneto.Desktop.Services;

namespace Braneto.Desktop.Platform;

using Json = System.Text.Json.JsonSerializer;

/// <summary>Everything that throws up a standard Windows file dialog and waits for the answer.</summary>
internal interface IFileDialogs
{
    /// <param name="initial">The folder the dialog opens in.</param>
    /// <param name="over">The window the dialog floats over.</param>
    /// <returns>The chosen folder's path, or null if the person left.</returns>
    Task<string?> PickFolderAsync(string title, string initial, string? over = null);

    /// <returns>The path to save the layout to, or null if the person left.</returns>
    Task<string?> PickLayoutToSaveAsync(string fileName);

    /// <returns>The path to load the layout from, or null if the person left.</returns>
    Task<string?> PickLayoutToOpenAsync();

    /// <returns>The path to save the backup to, or null if the person left.</returns>
    Task<string?> PickZipToSaveAsync(string fileName);

    /// <param name="folder">Where the dialog opens.</param>
    /// <returns>The path to save the text file to, or null if the person left.</returns>
    Task<string?> PickTextToSaveAsync(string fileName, string folder);

    /// <returns>The chosen file's path, or null if the person left.</returns>
    Task<string?> PickTextToOpenAsync();

    /// <returns>The files chosen; empty when the person left.</returns>
    Task<IReadOnlyList<string>> PickFilesAsync(string title);
}
