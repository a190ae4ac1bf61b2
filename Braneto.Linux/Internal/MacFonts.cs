using System.Runtime.Versioning;
using Braneto.Desktop.Platform;

namespace Braneto.Linux.Internal;

/// <summary>
/// The installed families, as AppKit's font manager lists them: those whose regular face is fixed-pitch, and those
/// monospaced ones with an upright face of bold weight.
/// </summary>
[SupportedOSPlatform("macos")]
internal sealed class MacFonts : IFontCatalog
{
    /// <summary>The size a face is asked for at to tell whether it is fixed-pitch; any size answers the same.</summary>
    private const double TestSize = 12;

    /// <summary>NSFontManager's weight of a bold face, on its scale of 0 to 15.</summary>
    private const double BoldWeight = 9;

    /// <summary>NSItalicFontMask.</summary>
    private const nint Italic = 1;

    /// <summary>The entries of a family member: its PostScript name, its style name, its weight, its traits.</summary>
    private const nint NameEntry = 0, WeightEntry = 2, TraitsEntry = 3;

    public InstalledFonts Read()
    {
        var families = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
        var monospace = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
        var bold = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
        var manager = MacObjC.Send(MacObjC.Class("NSFontManager"), "sharedFontManager");
        var names = MacObjC.Send(manager, "availableFontFamilies");
        for (nint index = 0, count = MacObjC.Send(names, "count"); index < count; index++)
        {
            if (MacObjC.Text(MacObjC.Send(names, "objectAtIndex:", index)) is not { } family || family.StartsWith('.'))
            {
                // Names that start with a dot are the system's own hidden faces.
                continue;
            }

            families.Add(family);
            var members = MacObjC.Send(manager, "availableMembersOfFontFamily:", MacObjC.NsString(family));
            if (!FixedPitch(members))
            {
                continue;
            }

            monospace.Add(family);
            if (HasBold(members))
            {
                bold.Add(family);
            }
        }

        return new([.. families], [.. monospace], [.. bold]);
    }

    /// <summary>Whether the family's first face is fixed-pitch.</summary>
    private static bool FixedPitch(nint members)
    {
        if (MacObjC.Send(members, "count") == 0)
        {
            return false;
        }

        var name = MacObjC.Send(MacObjC.Send(members, "objectAtIndex:", 0), "objectAtIndex:", NameEntry);
        var font = MacObjC.Send(MacObjC.Class("NSFont"), "fontWithName:size:", name, TestSize);
        return font != nint.Zero && MacObjC.SendBool(font, "isFixedPitch");
    }

    private static bool HasBold(nint members)
    {
        for (nint index = 0, count = MacObjC.Send(members, "count"); index < count; index++)
        {
            var member = MacObjC.Send(members, "objectAtIndex:", index);
            var weight = MacObjC.Send(MacObjC.Send(member, "objectAtIndex:", WeightEntry), "integerValue");
            var traits = MacObjC.Send(MacObjC.Send(member, "objectAtIndex:", TraitsEntry), "unsignedIntegerValue");
            if (weight >= BoldWeight && (traits & Italic) == 0)
            {
                return true;
            }
        }

        return false;
    }
}
