using System.Text.RegularExpressions;

namespace Braneto.Desktop.Features;

/// <summary>The paste wrapper the terminal adds around multi-lines and files, so
/// what's shown and stored is the paste itself.</summary>
internal static partial class PastedText
{
	private const string Open = "<pasted_content";

	/// <summary>
	/// Ordinal and exact, so leading whitespace means no match.
	/// </summary>
	public static bool Leads(string text) => text.StartsWith(Open, StringComparison.Ordinal);

	public static string Unwrap(string text) => PastedTag().Replace(text, "").Trim();

	/// <summary>
	/// Matches opening and closing tags with any attributes, so only the tags go and the pasted
	/// text stays.
	/// </summary>
	[GeneratedRegex(@"</?pasted_content[^>]*>")]
	private static partial Regex PastedTag();
}
