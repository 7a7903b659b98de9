/*
 * Renders a fixed logo: a grid of palette-coloured blocks built from character masks, a gradient
 * text wordmark beneath it, and a strip with one swatch per classic hardware colour. Every colour
 * starts as a firmware colour number and is converted to display RGB by Cpc. The size is fixed in
 * the constructor, and the content is centred on the actual width.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Media;
using TitanPaint.Core.Hardware;

namespace TitanPaint.App.Views;

/// <summary>
/// Block-letter logo drawn in the hardware palette, with a gradient
/// wordmark and a strip of palette colours beneath it.
/// </summary>
public sealed class TitanLogo : FrameworkElement
{
    /// <summary>
    /// Firmware colour numbers cycled across the blocks from left to right.
    /// </summary>
    private static readonly int[] Rainbow = { 6, 15, 24, 21, 18, 19, 20, 11, 2, 5, 8, 7 };
    const double Block = 14.0, Gap = 1.5;
    /// <summary>
    /// The glyph masks span 5+3+5+5+5 = 23 columns plus 4 blank separators, which gives 27.
    /// </summary>
    const int Columns = 27;

    public TitanLogo()
    {
        Width = Columns * Block + 4;
        // Seven block rows of 14 px come to 98 px, and the extra 104 px holds the wordmark at y
        // 100 and the strip, which ends at y 190.
        Height = 7 * Block + 104;
    }

    // Maps a firmware colour number to its display colour.
    static Color Cpc(int firmware)
    {
        Rgb24 rgb = HardwareColor.Classic(firmware).DisplayRgb;
        return Color.FromRgb(rgb.R, rgb.G, rgb.B);
    }

    protected override void OnRender(DrawingContext dc)
    {
        double x0 = (ActualWidth - Columns * Block) / 2;
        SolidColorBrush shadow = new(Color.FromArgb(176, 10, 4, 24));
        SolidColorBrush shine = new(Color.FromArgb(112, 255, 255, 255));
        // All shadows are drawn in a first pass, so no shadow, offset by 4 px, lands on top of a
        // neighbouring block.
        for (int pass = 0; pass < 2; pass++)
            for (int glyph = 0, origin = 0; glyph < Glyphs.Length; origin += Glyphs[glyph++][0].Length + 1)
                for (int row = 0; row < 7; row++)
                    for (int col = 0; col < Glyphs[glyph][row].Length; col++)
                    {
                        if (Glyphs[glyph][row][col] != '#') continue;
                        int column = origin + col;
                        double x = x0 + column * Block, y = row * Block;
                        if (pass == 0)
                            dc.DrawRectangle(shadow, null, new Rect(x + 4, y + 4, Block - Gap, Block - Gap));
                        else
                        {
                            // The colour index moves diagonally with the row; for example, column
                            // 26 on row 6 gives (26 + 3.6) / 31 * 12 = 11.46, which truncates to
                            // 11.
                            int index = (int)((column + row * 0.6) / 31.0 * Rainbow.Length) % Rainbow.Length;
                            dc.DrawRectangle(new SolidColorBrush(Cpc(Rainbow[index])), null, new Rect(x, y, Block - Gap, Block - Gap));
                            dc.DrawRectangle(shine, null, new Rect(x, y, Block - Gap, 3));
                        }
                    }

        LinearGradientBrush wordGradient = new() { StartPoint = new Point(0, 0), EndPoint = new Point(1, 0) };
        int[] word = { 8, 5, 11, 20, 24 };
        for (int i = 0; i < word.Length; i++)
            wordGradient.GradientStops.Add(new GradientStop(Cpc(word[i]), i / (double)(word.Length - 1)));
        FormattedText wordText = new("Paint", CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
            new Typeface(new FontFamily("Segoe UI"), FontStyles.Italic, FontWeights.Light, FontStretches.Normal), 66,
            wordGradient, VisualTreeHelper.GetDpi(this).PixelsPerDip);
        double wordTop = 100;
        dc.DrawText(wordText, new Point((ActualWidth - wordText.Width) / 2, wordTop));

        // Under the wordmark: one segment per firmware colour.
        double step = Columns * Block / HardwareColor.ClassicColorCount;
        double wordBottom = wordTop + 84;
        for (int i = 0; i < HardwareColor.ClassicColorCount; i++)
            dc.DrawRectangle(new SolidColorBrush(Cpc(i)), null, new Rect(x0 + i * step, wordBottom, step - 1, 6));
    }

    /// <summary>
    /// Each glyph is seven row strings in which '#' marks a block; the length of the first row sets
    /// where the next glyph starts.
    /// </summary>
    static readonly string[][] Glyphs =
    [
        ["#####", "..#..", "..#..", "..#..", "..#..", "..#..", "..#.."],
        ["###", ".#.", ".#.", ".#.", ".#.", ".#.", "###"],
        ["#####", "..#..", "..#..", "..#..", "..#..", "..#..", "..#.."],
        [".###.", "#...#", "#...#", "#####", "#...#", "#...#", "#...#"],
        ["#...#", "##..#", "#.#.#", "#..##", "#...#", "#...#", "#...#"],
    ];
}
