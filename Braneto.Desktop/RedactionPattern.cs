using System.Text.RegularExpressions;

namespace Braneto.App.Commandline;

/// <summary>
/// The output-redaction regexes, compiled to source by the .NET regex source generator at build time instead of
/// being built by the runtime regex interpreter.
///
/// The <c>value</c> group is the secret value to replace; the surrounding text is kept.
/// </summary>
internal static partial class RedactionPattern
{
    // Credential flag followed by the value captured in any of the three quoting forms (double, single,
    // unquoted). The unquoted form excludes whitespace and the quote chars.
    [GeneratedRegex(
        @"\b(?:mysql\w*|mariadb\w*|sshpass|mongo(?:sh|dump|restore|import|export)?|" +
        @"(?:docker|podman|nerdctl|helm[ \t]+registry)[ \t]+login)\b[^\n|;&]*?[ \t]-p[ \t]*(?!-)" +
        @"(?:""(?<value>[^""\n]+)""|'(?<value>[^'\n]+)'|(?<value>[^\s""';|&()]+))")]
    internal static partial Regex Credential();

    [GeneratedRegex(
        @"\bConvertTo-SecureString(?:[ \t]+-(?:AsPlainText|Force|String)\b)*[ \t]+(?!-)" +
        @"(?:""(?<value>[^""\n]+)""|'(?<value>[^'\n]+)'|(?<value>[^\s""';|&()]+))",
        RegexOptions.IgnoreCase)]
    internal static partial Regex PowerShellSecureString();
}
