using System.Text;
using System.Text.RegularExpressions;

namespace Braneto.Desktop;

/// <summary>The actions the spec names, and turning a chosen one into what would run.</summary>
internal static partial class Actions
{
  public const int MaxActions = 40;
  public const int MaxSelection = 500;
  private const string LineOne = "1", VsCode = "code", PathGroup = "path", LineGroup = "line", ParenLineGroup = "pline", HostGroup = "host", GitSuffix = ".git", GitScheme = "git";
  private static readonly string[] ImageExtensions = [".png", ".jpg", ".jpeg", ".gif", ".bmp", ".webp", ".tif", ".tiff"];
  private static readonly string[] RemoteSchemes = [Uri.UriSchemeHttps, Uri.UriSchemeHttp, Uri.UriSchemeSsh, GitScheme];
  private static readonly string[] WebPrefixes = [Uri.UriSchemeHttps + "://", Uri.UriSchemeHttp + "://", Brace(ActionPlaceholders.Repo)];

  /// <summary>The actions a new profile starts with — the ones in the spec that aren't built in.</summary>
  public static IReadOnlyList<ActionSetting> Defaults { get; } =
  [
      new("search", "Search online", "https://www.google.com/search?q={selection}", Menu: true),
      new("browser", "Open browser", "https://www.google.com", Shortcut: "Ctrl+Alt+B"),
      new("editor", "Open folder in VS Code", VsCode, "{folder}"),
      new("editorFile", "Open file in VS Code", VsCode, Arguments: "--goto {file}:{line}", Menu: true),
      new("repo", "Open repository on the web", Brace(ActionPlaceholders.Repo) + "/tree/" + Brace(ActionPlaceholders.Branch)),
      new("localhost", "Open localhost", "http://localhost:" + Brace(ActionPlaceholders.Port)),
  ];

  /// <summary>`{name}` exactly as the setting writes it — the form the Find box completes it in.</summary>
  public static string Brace(string placeholder) => "{" + placeholder + "}";

  /// <summary>Whether a target is a web address rather than a program (spec §31 Actions).</summary>
  public static bool IsWebPage(string target) =>
      WebPrefixes.Any(p => target.TrimStart().StartsWith(p, StringComparison.OrdinalIgnoreCase));

  /// <summary>What running the action would do, or <see cref="ActionUnavailableException"/> if
  /// something it needs isn't here.</summary>
  public static ActionLaunch Prepare(ActionSetting action, IReadOnlyDictionary<string, string> values)
  {
    foreach (string placeholder in PlaceholdersIn(action))
      if (!values.TryGetValue(placeholder, out string? value) || string.IsNullOrEmpty(value))
        throw new ActionUnavailableException(Missing(placeholder));

    if (IsWebPage(action.Target))
    {
      string url = Fill(action.Target.Trim(), name =>
      name == ActionPlaceholders.Repo ? values[name] : EncodeForUrl(name, values[name]));
      return Uri.TryCreate(url, UriKind.Absolute, out Uri? web) && (web.Scheme == Uri.UriSchemeHttps || web.Scheme == Uri.UriSchemeHttp)
          ? new ActionLaunch(web)
          : throw new ActionUnavailableException("“" + url + "” isn’t a web address.");
    }

    List<string> arguments = SplitArguments(action.Arguments ?? "")
        .Select(a => Fill(a, name => values[name])).ToList();

    values.TryGetValue(ActionPlaceholders.Folder, out string? folder);
    return new ActionLaunch(null, Environment.ExpandEnvironmentVariables(action.Target.Trim()), arguments, folder);
  }

  /// <summary>The placeholders every action could use, from the snapshot an invocation took.</summary>
  public static Dictionary<string, string> Values(ActionContext context, string? repo, string? branch)
  {
    Dictionary<string, string> values = new(StringComparer.Ordinal);
    static void Set(string name, string? value, Dictionary<string, string> v) { if (!string.IsNullOrWhiteSpace(value)) v[name] = value; };

    string? selection = CleanSelection(context.Selection);
    Set(ActionPlaceholders.Selection, selection, values);
    Set(ActionPlaceholders.Folder, context.Folder, values);
    Set(ActionPlaceholders.Repo, repo, values);
    Set(ActionPlaceholders.Branch, branch, values);
    Set(ActionPlaceholders.Port, context.Port?.ToString(System.Globalization.CultureInfo.InvariantCulture), values);

    ValueTuple<string, string?>? file = FileOf(context.Selection, context.Folder);
    if (file is { } f) { Set(ActionPlaceholders.File, f.Item1, values); Set(ActionPlaceholders.Line, f.Item2 ?? LineOne, values); }

    Set(ActionPlaceholders.Url, selection is not null && WebAddress().IsMatch(selection) ? selection : null, values);
    Set(ActionPlaceholders.Image, ImageFile(context.Image) ?? ImageFile(file is { } f1 ? f1.Item1 : null), values);
    return values;
  }

  /// <summary>The path back when it still exists and looks like an image — so the user's own
  /// file is what the action uses, not a temporary the Clipboard wrote.</summary>
  private static string? ImageFile(string? path) =>
      !string.IsNullOrWhiteSpace(path) && ImageExtensions.Contains(Path.GetExtension(path), StringComparer.OrdinalIgnoreCase) && File.Exists(path)
          ? path : null;

  [GeneratedRegex("^https?://\\S+$", RegexOptions.IgnoreCase)]
  private static partial Regex WebAddress();

  /// <summary>The selection with each run of whitespace joined to a space and trimmed, and at
  /// most <see cref="MaxSelection"/> characters.</summary>
  public static string? CleanSelection(string? selection)
  {
    if (string.IsNullOrWhiteSpace(selection)) return null;
    string clean = Whitespace().Replace(selection.Trim(), " ");
    return clean.Length <= MaxSelection ? clean : clean[..MaxSelection];
  }

  /// <summary>A file path and line number the selection names, if it does. The path made full
  /// against <paramref name="folder"/> when that's how it was printed.</summary>
  public static (string Path, string? Line)? FileOf(string? selection, string? folder)
  {
    if (string.IsNullOrWhiteSpace(selection) || selection.Contains('\n')) return null;
    Match match = FileAndLine().Match(selection.Trim().Trim('"', '\'', '`'));
    if (!match.Success) return null;

    string? line = match.Groups[LineGroup].Success ? match.Groups[LineGroup].Value
        : match.Groups[ParenLineGroup].Success ? match.Groups[ParenLineGroup].Value : null;
    try
    {
      string path = match.Groups[PathGroup].Value;
      if (!Path.IsPathRooted(path))
      {
        if (string.IsNullOrEmpty(folder)) return null;
        path = Path.Combine(folder, path);
      }
      path = Path.GetFullPath(path);
      return File.Exists(path) ? (path, line) : null;
    }
    catch (Exception ex) when (ex is ArgumentException or NotSupportedException or System.IO.PathTooLongException or System.Security.SecurityException)
    {
      return null;
    }
  }

  /// <summary>The web page a remote names — an ssh one reshaped, a `.git` ending and plain
  /// text not counting — or <see langword="null"/> (spec §31 Git repository detection).</summary>
  public static string? WebPageOfRemote(string? remote)
  {
    if (string.IsNullOrWhiteSpace(remote)) return null;
    string value = remote.Trim();
    Match scp = ScpRemote().Match(value);
    if (scp.Success) value = $"{Uri.UriSchemeHttps}://{scp.Groups[HostGroup].Value}/{scp.Groups[PathGroup].Value}";

    if (!Uri.TryCreate(value, UriKind.Absolute, out Uri? uri) || !RemoteSchemes.Contains(uri.Scheme)) return null;

    string path = uri.AbsolutePath.TrimEnd('/');
    if (path.EndsWith(GitSuffix, StringComparison.OrdinalIgnoreCase)) path = path[..^GitSuffix.Length];
    return path.Length <= 1 ? null : Uri.UriSchemeHttps + "://" + uri.Host + path;
  }

  /// <summary>An argument line cut at whitespace, with single or double quotes keeping what
  /// they enclose together.</summary>
  public static List<string> SplitArguments(string arguments)
  {
    List<string> parts = [];
    StringBuilder current = new();
    bool seen = false;
    char? quote = null;

    foreach (char c in arguments)
    {
      if (quote is { } open) { if (c == open) quote = null; else current.Append(c); continue; }
      if (c is '"' or '\'') { quote = c; seen = true; continue; }
      if (char.IsWhiteSpace(c)) { if (seen) { parts.Add(current.ToString()); current.Clear(); seen = false; } continue; }
      current.Append(c);
      seen = true;
    }

    if (seen) parts.Add(current.ToString());
    return parts;
  }

  /// <summary>`{name}` rewritten by <paramref name="value"/> for the names it knows — which is
  /// what makes §31's "don't rewrite {names} that are something else" hold everywhere.</summary>
  private static string Fill(string text, Func<string, string> value) =>
      Placeholder().Replace(text, m => ActionPlaceholders.All.Contains(m.Groups[1].Value) ? value(m.Groups[1].Value) : m.Value);

  /// <summary>The placeholders the action's target and arguments name, each once — only the ones
  /// <see cref="ActionPlaceholders"/> knows.</summary>
  public static IEnumerable<string> PlaceholdersIn(ActionSetting action) =>
      Placeholder().Matches(action.Target + " " + action.Arguments).Select(m => m.Groups[1].Value)
          .Where(ActionPlaceholders.All.Contains).Distinct();

  /// <summary>A branch is a path within a repository, so its slashes stay slashes.</summary>
  private static string EncodeForUrl(string name, string value) =>
      name == ActionPlaceholders.Branch
          ? string.Join('/', value.Split('/').Select(Uri.EscapeDataString))
          : Uri.EscapeDataString(value);

  private static string Missing(string placeholder) => placeholder switch
  {
    ActionPlaceholders.Selection => "Select some text in the terminal first.",
    ActionPlaceholders.Folder => "This terminal hasn’t said which folder it’s in.",
    ActionPlaceholders.Repo => "This terminal’s folder isn’t in a Git repository with a remote on the web.",
    ActionPlaceholders.Branch => "This terminal’s folder isn’t on a Git branch.",
    ActionPlaceholders.Port => "No program in this terminal is listening on a port.",
    ActionPlaceholders.Url => "Select a web address first.",
    ActionPlaceholders.Image => "Pick an image first: one in the Clipboard, or a path to one.",
    _ => "Select a file’s path in the terminal first.",
  };

  [GeneratedRegex(@"\{(\w+)\}")]
  private static partial Regex Placeholder();
  [GeneratedRegex(@"\s+")]
  private static partial Regex Whitespace();
  [GeneratedRegex(@"^(?<path>.+?)(?::(?<line>\d+)(?::\d+)?|\((?<pline>\d+)(?:,\s*\d+)?\))?:?$")]
  private static partial Regex FileAndLine();
  [GeneratedRegex(@"^(?:[\w.-]+@)?(?<host>[\w.-]+\.[a-z]{2,}):(?!//)(?<path>.+)$", RegexOptions.IgnoreCase)]
  private static partial Regex ScpRemote();
}
