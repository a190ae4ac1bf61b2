using Braneto.Desktop.Messaging;

namespace Braneto.Desktop.Platform;

/// <summary>
/// Every picker returns a path rather than an open file, and the caller does the reading or writing
/// itself.
/// </summary>
internal interface IFileDialogs
{
    Task<string> PickFolderAsync(string title, string initial);

    /// <summary>
    /// <paramref name="fileName"/> is offered rather than imposed, and the result
    /// is null when cancelled.
    /// </summary>
    Task<string> PickLayoutToSaveAsync(string fileName);

    Task<string> PickLayoutToOpenAsync();

    /// <remarks>
    /// Empty rather than null when cancelled, so a caller enumerating the result
    /// says nothing rather than throwing.
    /// </remarks>
    Task<IReadOnlyList<string>> PickFilesAsync(string title);
}
