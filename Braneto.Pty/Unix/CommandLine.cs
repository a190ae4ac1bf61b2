using System.Text;

namespace Braneto.Pty.Unix;

/// <summary>
/// Splits a command line into words the way a POSIX shell would: a quoted path with a
/// space in it is one word, not two.
///
/// Only quoting and escaping are handled here.
/// </summary>
public static class CommandLine
{
    // Everything else is taken literally, including the backslash.
    private const string EscapedInDoubleQuotes = "\"\\$`";

    /// <summary>
    /// Empty or all-blank input gives an empty list. An unclosed quote runs to the end of the
    /// string.
    /// </summary>
    public static List<string> Split(string commandLine)
    {
        var words = new List<string>();
        var word = new StringBuilder();
        var started = false;

        for (var i = 0; i < commandLine.Length; i++)
        {
            switch (commandLine[i])
            {
                case ' ':
                case '\t':
                    // Runs of blanks between words never produce empty words.
                    if (!started) continue;
                    words.Add(word.ToString()); word.Clear(); started = false;
                    continue;

                case '\'':
                    // Setting started before reading the quote lets '' or "" stand as an empty
                    // word.
                    started = true;
                    i = SingleQuoted(commandLine, i, word);
                    continue;

                case '"':
                    started = true;
                    i = DoubleQuoted(commandLine, i, word);
                    continue;

                // A lone backslash at the very end falls through to default and is kept as is.
                case '\\' when i + 1 < commandLine.Length:
                    started = true;
                    word.Append(commandLine[++i]);
                    continue;

                default:
                    started = true;
                    word.Append(commandLine[i]);
                    break;
            }
        }

        if (started) words.Add(word.ToString());
        return words;
    }

    /// <summary>
    /// Nothing is escaped inside single quotes. Returns the closing quote's index, or the length if
    /// there is none, and the caller's loop steps past it.
    /// </summary>
    private static int SingleQuoted(string commandLine, int i, StringBuilder word)
    {
        while (++i < commandLine.Length && commandLine[i] != '\'') word.Append(commandLine[i]);
        return i;
    }

    private static int DoubleQuoted(string commandLine, int i, StringBuilder word)
    {
        while (++i < commandLine.Length && commandLine[i] != '"')
        {
            // The backslash is dropped only before one of EscapedInDoubleQuotes: \$ gives $, but
            // \n stays backslash then n.
            if (commandLine[i] == '\\' && i + 1 < commandLine.Length && EscapedInDoubleQuotes.Contains(commandLine[i + 1]))
                i++;

            word.Append(commandLine[i]);
        }

        return i;
    }
}
