namespace Braneto.Desktop;

// The GitAction kind strings, once rather than a literal per case.
internal static class GitActions
{
    public const string Stage = "stage";
    public const string Unstage = "unstage";
    public const string Discard = "discard";
    /// <summary>
    /// Hyphenated on the wire, like NewBranch, so the constant name is not the string sent.
    /// </summary>
    public const string DiscardAll = "discard-all";
    public const string Delete = "delete";
    public const string Ignore = "ignore";
    public const string Switch = "switch";
    public const string Fetch = "fetch";
    public const string NewBranch = "new-branch";
}
