namespace Braneto.Desktop;

// The words Braneto says TO GitHub, collected once because the same handful — `number`, `title`,
// `state`, `--limit` — ran through this class and the page both, where a typo in either place said
// nothing until somebody looked. Names of `gh` fields and flags are GitHub's and are held, not
// chosen.
internal static class GitHubWords
{
    // Field and flag names — GitHub's spelling, repeated into every command string.
    public const string Labels = "labels";
    public const string Color = "color";
    public const string BodyField = "body";
    public const string CreatedAt = "createdAt";
    public const string Repo = "repo";
    public const string Auth = "auth";
    public const string Status = "status";
    public const string Token = "token";
    /// <summary>
    /// Named RepoName because gh calls the owner-qualified name nameWithOwner; Name holds the plain
    /// name field.
    /// </summary>
    public const string RepoName = "nameWithOwner";
    public const string Jq = "--jq";
    public const string Limit = "--limit";
    /// <summary>
    /// This is the flag; TitleField is the JSON field, spelled title without dashes.
    /// </summary>
    public const string Title = "--title";
    /// <summary>
    /// This is the flag and BodyField is the JSON field, so the two must not be swapped.
    /// </summary>
    public const string Body = "--body";
    public const string View = "view";
    public const string Json = "--json";
    public const string Name = "name";
    public const string Issue = "issue";
    public const string Pr = "pr";
    public const string List = "list";
    public const string Head = "--head";
    /// <summary>
    /// The filter flag; State is the JSON field of the same word.
    /// </summary>
    public const string StateFlag = "--state";
    public const string Create = "create";
    public const string Author = "author";
    public const string Login = "login";
    public const string State = "state";
    public const string Comments = "comments";
    public const string Base = "--base";
    public const string Draft = "--draft";
    public const string Search = "--search";
    public const string Hostname = "--hostname";
    public const string Api = "api";
    /// <summary>
    /// The host passed after Hostname, so gh answers for github.com specifically.
    /// </summary>
    public const string Host = "github.com";
    public const string User = "user";
    public const string DefaultBranch = "defaultBranchRef";
    public const string Private = "isPrivate";
    public const string Number = "number";
    public const string Url = "url";
    public const string TitleField = "title";
    public const string UpdatedAt = "updatedAt";

    // The raw API form needs the identifier split around the method and the value, and GitHub
    // reads `-X GET` the way it was printed.
    public const string Method = "-X";
    public const string Get = "GET";
    public const string Field = "-f";
}
