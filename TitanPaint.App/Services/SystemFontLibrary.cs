using System.Globalization;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using TitanPaint.Core.Text;

namespace TitanPaint.App.Services;

/* The faces installed on the computer.

   This is the machine's own text rasteriser — [FormattedText] off [Typeface] — used to draw
   into the 1bpp field of [TextLayout]. That is the only sense in which a system face can
   share an interface with a bitmap font: everything downstream of drawing works on the
   resulting pixels, indifferent to where they came from. */
public static class SystemFontLibrary
{
    /// Available system font families.
    public static IReadOnlyList<string> Names => names ??=
        Fonts.SystemFontFamilies.Select(static f => f.Source).Distinct(StringComparer.OrdinalIgnoreCase).Order(StringComparer.OrdinalIgnoreCase).ToList();

    /// Cached system font family names.
    private static IReadOnlyList<string>? names;

    /* The range of sizes, in em box heights, that the Text tool accepts. */
    public const int MinSize = 4, MaxSize = 200;

    /// Offered font sizes (em box heights).
    public static IReadOnlyList<int> Sizes { get; } = [8, 9, 10, 11, 12, 14, 16, 18, 20, 22, 24, 26, 28, 36, 48, 72];

    /* One face, at one size, drawn aliased into a `width` × `height` field of set pixels, with the
       same alignment choices as the bitmap text.  `pixelAspect` stretches the text horizontally. */
    public static bool[] Render(string family, int size, string text, int width, int height, TextAlign align, double pixelAspect)
    {
        // Zero or negative dimensions give an empty array, and empty text gives an all-clear
        // field.
        bool[] field = new bool[Math.Max(0, width) * Math.Max(0, height)];
        if (width <= 0 || height <= 0 || text.Length == 0) return field;

        var typeface = new Typeface(new FontFamily(family), FontStyles.Normal, FontWeights.Normal, FontStretches.Normal);
        // Sizes below 1 are raised to 1. The wrap width is divided by pixelAspect because the
        // later transform stretches the text: a field 200 wide at aspect 2 wraps at 100.
        var formatted = new FormattedText(
            text, CultureInfo.CurrentUICulture, FlowDirection.LeftToRight, typeface, Math.Max(1, size),
            System.Windows.Media.Brushes.Black, 1.0)
        {
            MaxTextWidth = Math.Max(1, width / pixelAspect),
            TextAlignment = align switch
            {
                TextAlign.Center => System.Windows.TextAlignment.Center,
                TextAlign.Right => System.Windows.TextAlignment.Right,
                _ => System.Windows.TextAlignment.Left
            }
        };

        var visual = new DrawingVisual();
        // Aliased rendering keeps glyph edges from turning into partial coverage that the
        // threshold would then have to settle.
        System.Windows.Media.TextOptions.SetTextRenderingMode(visual, TextRenderingMode.Aliased);
        System.Windows.Media.TextOptions.SetTextFormattingMode(visual, TextFormattingMode.Display);
        RenderOptions.SetEdgeMode(visual, EdgeMode.Aliased);
        using (var dc = visual.RenderOpen())
        {
            dc.PushTransform(new ScaleTransform(pixelAspect, 1));
            dc.DrawText(formatted, new Point(0, 0));
            dc.Pop();
        }

        // At 96 dpi one WPF unit is one pixel, so the font size maps straight to pixels.
        var bitmap = new RenderTargetBitmap(width, height, 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(visual);
        var pixels = new int[width * height];
        bitmap.CopyPixels(pixels, width * 4, 0);
        // Only coverage matters, since the brush is black: an alpha of 128 or more, the top byte,
        // sets the pixel.
        for (int i = 0; i < pixels.Length; i++) field[i] = (pixels[i] >>> 24) >= 128;
        return field;
    }
}
