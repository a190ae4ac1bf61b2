namespace Braneto.Desktop;

/// <summary>A file too large for the Git View to show; the message is the limit it passed.</summary>
sealed class GitTooLarge(string limit) : IOException(limit);

/// <summary>A binary file, which has no lines for the Git View to show.</summary>
sealed class BinaryFile() : IOException("A binary file: there are no lines to compare.");
