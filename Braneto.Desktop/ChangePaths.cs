/*
 * Pairs a path with an optional line, or display text with an outside flag.
 */
namespace Braneto.Desktop;

internal readonly record struct PrintedPath(string Path, int? Line);
internal readonly record struct ShownPath(string Display, bool Outside);
