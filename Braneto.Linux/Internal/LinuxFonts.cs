using System.Globalization;
using Braneto.Desktop;
using Braneto.Desktop.Platform;
using Braneto.Desktop.Services;

namespace Braneto.Linux.Internal;

/// <summary>
///   The installed families, as fontconfig lists them: those fontconfig counts monospaced, and those monospaced
///   ones with an upright face of semibold weight or more.
/// </summary>
sealed class LinuxFonts(IProcessRunner processes) : IFontCatalog
{
    const char Separator = '\t';

    /// <summary>Each face's first family name, spacing, weight and slant, one face a line.</summary>
    const string Format = "%{family[0]}\t%{spacing}\t%{weight}\t%{slant}\n";

    /// <summary>FC_MONO; FC_CHARCELL, above it, is monospaced too.</summary>
    const int Monospaced = 100;

    /// <summary>FC_WEIGHT_DEMIBOLD, the 600 of CSS.</summary>
    const int Bold = 180;

    /// <summary>FC_SLANT_ROMAN.</summary>
    const int Upright = 0;

    public InstalledFonts Read()
    {
        var families = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
        var monospace = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
        var bold = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
        ProcessResult listed;
        try
        {
            listed = processes.Run(new ProcessRequest("fc-list", ["--format", Format]));
        }
        catch (IOException)
        {
            // No fontconfig tools, or they took too long: no fonts to offer beyond the page's own.
            return new([], [], []);
        }

        foreach (var line in listed.Text.Split('\n', StringSplitOptions.RemoveEmptyEntries))
        {
            var fields = line.Split(Separator);
            if (fields.Length < 4 || fields[0].Length == 0)
            {
                continue;
            }

            families.Add(fields[0]);
            if (Number(fields[1]) >= Monospaced)
            {
                monospace.Add(fields[0]);
                if (Number(fields[2]) >= Bold && Number(fields[3]) == Upright)
                {
                    bold.Add(fields[0]);
                }
            }
        }

        return new([.. families], [.. monospace], [.. bold]);
    }

    /// <summary>A property fontconfig left out (a face without spacing is proportional) reads as -1.</summary>
    static int Number(string field) =>
        int.TryParse(field, NumberStyles.Integer, CultureInfo.InvariantCulture, out var value) ? value : -1;
}
