namespace Braneto.Desktop;

/// <summary>Why an action couldn't be prepared — said in language fit to show the user.</summary>
internal sealed class ActionUnavailableException(string message) : Exception(message);
