using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Braneto.Desktop;

// The terminal count, drawn as a small amber disc for the taskbar button.
internal static class TaskbarBadge
{
    const int Size = 32, Center = 16;
    /// <summary>
    /// The 2-wide outline is centred on radius 15, so its outer edge reaches 16 and fills the
    /// 32-pixel bitmap exactly.
    /// </summary>
    const double Radius = 15, OutlineWidth = 2;
    const double Dpi = 96;
    const double PixelsPerDip = 2;
    const int MaxShown = 9;   // "9+" is the widest the design's discs get
    const double DigitSize = 19, PlusSize = 15;
    const string Amber = "#F2CC60", Ink = "#0B0B0B", Font = "Segoe UI";

    public static BitmapSource Render(int count)
    {
        var ink = Brush(Ink);
        var visual = new DrawingVisual();
        using (var dc = visual.RenderOpen())
        {
            dc.DrawEllipse(Brush(Amber), new Pen(ink, OutlineWidth), new(Center, Center), Radius, Radius);
            // Counts above 9 show "9+" at the smaller size so the label fits inside the disc.
            var capped = count > MaxShown;
            var label = new FormattedText(capped ? $"{MaxShown}+" : count.ToString(System.Globalization.CultureInfo.InvariantCulture),
                System.Globalization.CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
                new Typeface(new FontFamily(Font), FontStyles.Normal, FontWeights.Bold, FontStretches.Normal),
                capped ? PlusSize : DigitSize, ink, PixelsPerDip);
            // Centred on the measured text box.
            dc.DrawText(label, new(Center - label.Width / 2, Center - label.Height / 2));
        }
        // At 96 DPI, 32 device-independent units render as 32 pixels.
        var bitmap = new RenderTargetBitmap(Size, Size, Dpi, Dpi, PixelFormats.Pbgra32);
        bitmap.Render(visual);
        // Freezing makes the bitmap immutable and usable from other threads.
        bitmap.Freeze();
        return bitmap;
    }

    // BrushConverter's TypeConverter boxes its result as object: the cast keeps
    // this reading as what it is.
    static SolidColorBrush Brush(string hex) => (SolidColorBrush)new BrushConverter().ConvertFromString(hex)!;
}
