namespace Braneto.Desktop.Messaging;

// The fixed window set's window.name is its id prefixed with this (window.name lets dialogs open
// at their final size instead of resizing — see detached-windows.ts). Kept here so the class that
// creates those windows and the one that recognises them cannot disagree.
internal static class DetachedWindowNames
{
    /// <summary>
    /// The class that creates the windows and the one that recognises them both read this, so one
    /// edit keeps them aligned.
    /// </summary>
    public const string NamePrefix = "braneto-";
}
