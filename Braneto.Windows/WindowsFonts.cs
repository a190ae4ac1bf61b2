/*
 * Lists installed font families by their glyph data rather than their names, in three sorted,
 * case-insensitive sets. The sets hold all non-symbol families, those whose 'i' and 'M' advances
 * match, and those among them with a real upright bold face. Only each family's first typeface
 * decides whether the family is usable and monospaced.
 */
using System.Windows;
using System.Windows.Media;
using Braneto.Desktop.Platform;
using Braneto.Desktop.Services;

namespace Braneto.Desktop;

/// <summary>
/// Installed non-symbol families, the monospaced ones and those monospaced ones with a true
/// bold face, by real metrics. Equal 'i'/'M' advances is a stronger monospace test than the
/// family name.
/// </summary>
internal sealed class WindowsFonts : IFontCatalog
{
    private const int BoldWeight = 600;
    private const double SameWidth = .001;

    public InstalledFonts Read()
    {
        var source = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
        var monospace = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
        var bold = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var family in Fonts.SystemFontFamilies)
        {
            // A family whose file is unreadable or malformed is skipped without stopping the scan.
            try
            {
                var typeface = family.GetTypefaces().FirstOrDefault();
                if (typeface is null ||
                    !typeface.TryGetGlyphTypeface(out var glyphs) || glyphs.Symbol) continue;
                source.Add(family.Source);
                // Advance widths are fractions of the em, so .001 allows for rounding but not for
                // a real difference in width.
                if (glyphs.CharacterToGlyphMap.TryGetValue('i', out var narrow) &&
                    glyphs.CharacterToGlyphMap.TryGetValue('M', out var wide) &&
                    Math.Abs(glyphs.AdvanceWidths[narrow] - glyphs.AdvanceWidths[wide]) < SameWidth)
                {
                    monospace.Add(family.Source);
                    // 600 is semibold or heavier in OpenType weights; a bold that WPF only
                    // simulates, or an italic one, does not count.
                    if (family.GetTypefaces().Any(t => t.Weight.ToOpenTypeWeight() >= BoldWeight &&
                        !t.IsBoldSimulated && t.Style == FontStyles.Normal))
                        bold.Add(family.Source);
                }
            }
            catch (Exception e) when (Storage.IsFileError(e) || e is FileFormatException) { }
        }
        return new([.. source], [.. monospace], [.. bold]);
    }
}
