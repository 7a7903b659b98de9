/*
 * Builds a font sheet in memory from a pixel rule and loads it through BitmapFont.FromSheet, also
 * at three times the size. It checks that glyphs read back as 6 by 8 cells and that TextLayout
 * breaks and cuts lines and renders with alignment, scaling, trimming and clipping. It also checks
 * which characters stand in for others and which pixels count as ink.
 */
using TitanPaint.Core.Text;

namespace TitanPaint.Core.Tests;

public class TextTests
{
    // Each character a scatter of ink in the middle of a 6 by 8 cell, so runs of one pixel occur.
    private static bool Glyph(char c, int x, int y) => c != ' ' && x is >= 1 and <= 4 && y is >= 1 and <= 6 && (x + y * c) % 3 == 0;

    // The sheet as a PNG gives it: 3 rows of 32 cells, dark ink on a transparent background.
    private static BitmapFont Font(int enlarged = 1, int ink = unchecked((int)0xFF101010))
    {
        int width = 32 * 6 * enlarged, height = 3 * 8 * enlarged;
        var argb = new int[width * height];
        for (int y = 0; y < height; y++)
            for (int x = 0; x < width; x++)
            {
                // Cells run from character 32 in reading order; with enlarged 3, x=40 and y=30
                // fall in row 1, column 2, cell 34, which is 'B'.
                int cell = y / (8 * enlarged) * 32 + x / (6 * enlarged);
                // Dividing by enlarged makes each glyph pixel a square block of enlarged by
                // enlarged sheet pixels.
                if (Glyph((char)(32 + cell), x / enlarged % 6, y / enlarged % 8)) argb[y * width + x] = ink;
            }
        return BitmapFont.FromSheet("Test", argb, width, height);
    }

    private static int Count(bool[] mask) => mask.Count(set => set);

    [Theory]
    [InlineData(TextAlign.Left, 0)]
    [InlineData(TextAlign.Center, 9)]
    [InlineData(TextAlign.Right, 18)]
    public void TextIsDrawnInTheSheetsFontAtEachAlignment(TextAlign align, int left)
    {
        foreach (var font in new[] { Font(), Font(enlarged: 3) })
        {
            // The enlarged sheet must load to the same 6 by 8 cells, so FromSheet scales it down.
            Assert.Equal((6, 8), (font.CellWidth, font.CellHeight));
            for (char c = ' '; c < '\x7F'; c++)
                for (int y = 0; y < 8; y++)
                    for (int x = 0; x < 6; x++)
                        Assert.Equal(Glyph(c, x, y), font[c, x, y]);
            // A width of 30 pixels holds five 6-pixel cells, so "AB CD" fills one line exactly.
            Assert.Equal(["AB CD", "EFGH"], TextLayout.Lines(font, "AB CD EFGH", 30));

            var mask = TextLayout.Render(font, "AB", 30, 8, align);

            for (int y = 0; y < 8; y++)
                for (int x = 0; x < 30; x++)
                    Assert.Equal(x >= left && x < left + 12 && font["AB"[(x - left) / 6], (x - left) % 6, y], mask[y * 30 + x]);
        }
    }

    [Theory]
    [InlineData("ABCDEFGHIJKL", 30, "ABCDE|FGHIJ|KL")]
    [InlineData("XY ABCDEFGH IJ", 30, "XY|ABCDE|FGH|IJ")]
    [InlineData("A\r\n\nB  C", 30, "A||B  C")]
    [InlineData("AB", 0, "A|B")]
    public void LinesBreakAtSpacesAndCutOverlongWords(string text, int width, string lines)
    {
        // In the cases, "ABCDEFGH" is cut after five cells and "FGH IJ" would need six, CRLF is a
        // single break, an empty line stays, and a zero width still gives one character a line.
        Assert.Equal(lines.Split('|'), TextLayout.Lines(Font(), text, width));
    }

    [Fact]
    public void RenderScalesTrimsAndClips()
    {
        var font = Font();
        int a = Enumerable.Range(0, 48).Count(i => font['A', i % 6, i / 6]);
        int line = Enumerable.Range(0, 48 * 5).Count(i => font["AB CD"[i / 48], i % 6, i / 6 % 8]);

        // Scale 2 draws each ink pixel as four, in a box that fits the 12 by 16 glyph exactly.
        Assert.Equal(4 * a, Count(TextLayout.Render(font, "A", 12, 16, scale: 2)));
        // A height of 15 leaves no room for a whole second line, and its pixels are all left out
        // even where they would fit.
        Assert.Equal(line, Count(TextLayout.Render(font, "AB CD EFGH", 30, 15)));
        var centred = TextLayout.Render(font, "A  ", 18, 8, TextAlign.Center);
        // Trailing spaces are trimmed before centring.
        Assert.Equal(centred, TextLayout.Render(font, "A", 18, 8, TextAlign.Center));
        var clipped = TextLayout.Render(font, "A", 4, 8, TextAlign.Right);
        // Right-aligned in 4 pixels, the 6-wide glyph starts at -2, so only its columns 2 to 5
        // show.
        Assert.Equal(Enumerable.Range(0, 32).Count(i => font['A', i % 4 + 2, i / 4]), Count(clipped));
    }

    [Theory]
    [InlineData('\u00E9', 'e')]
    [InlineData('\u2019', '\'')]
    [InlineData('\u20AC', ' ')]
    [InlineData('\x7F', ' ')]
    public void OtherCharactersAreDrawnAsPrintableOnes(char c, char shown)
    {
        var font = Font();
        for (int y = 0; y < 8; y++)
            for (int x = 0; x < 6; x++)
                Assert.Equal(font[shown, x, y], font[c, x, y]);
    }

    // Ink is at least half opaque and darker than mid grey.
    [Theory]
    [InlineData(unchecked((int)0x80101010), true)]
    [InlineData(0x7F101010, false)]
    [InlineData(unchecked((int)0xFFA0A0A0), false)]
    public void OnlyDarkOpaquePixelsAreInk(int ink, bool drawn)
    {
        // Alpha 0x80 counts as ink and 0x7F does not, and a 0xA0 grey is too light.
        Assert.Equal(drawn, Font(ink: ink)['A', 1, 1]);
        // A 124 by 12 sheet cannot be read as the font grid and is refused.
        Assert.Throws<InvalidDataException>(() => BitmapFont.FromSheet("Small", new int[31 * 12], 31 * 4, 12));
    }
}
