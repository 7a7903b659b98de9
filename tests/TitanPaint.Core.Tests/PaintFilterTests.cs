/*
 * Checks PaintFilter, which decides what each plotted pixel becomes. With a recolour ink set, only
 * pixels of that ink change; with a dither pattern set, the pattern's cells take the ink while the
 * others take the gap ink or stay. PlotAll sends every pixel through the filter and returns the
 * rows for comparison.
 */
using TitanPaint.Core.Imaging;
using TitanPaint.Core.Tools;
using static TitanPaint.Core.Tests.Pictures;

namespace TitanPaint.Core.Tests;

public class PaintFilterTests
{
    static string[] PlotAll(IndexedImage image, PaintFilter filter, byte ink)
    {
        for (int y = 0; y < image.Height; y++)
        for (int x = 0; x < image.Width; x++)
            filter.Plot(image, x, y, ink);
        return Rows(image);
    }

    [Fact]
    public void RecolourChangesOnlyTheOtherInk()
    {
        // Only pixels of ink 1 take the new ink 3; the 0s and 2s stay.
        Assert.Equal(["0320", "3003"], PlotAll(Make("0120", "1001"), new PaintFilter(1, null, 0, 0, null), 3));
    }

    [Theory]
    [InlineData("Checker", 0, 0, null, new[] { "1010", "0101", "1010" })]
    [InlineData("Checker", 1, 0, (byte)2, new[] { "2121", "1212", "2121" })]
    // The offsets say which cell of the tile lands on the picture's origin: the tile's one dot,
    // cell (0, 0), comes out at (3, 2).
    [InlineData("Ordered1", 1, 2, null, new[] { "0000", "0000", "0001" })]
    [InlineData("Rows", 0, 3, (byte)2, new[] { "2222", "1111", "2222" })]
    public void DitherPaintsTheShiftedTileAndFillsGaps(string key, int offsetX, int offsetY, byte? gap, string[] rows)
    {
        var pattern = DitherPattern.Preset(DitherPattern.IndexOf(key));
        Assert.Equal(key, pattern.Key);
        Assert.Equal(rows, PlotAll(Make("0000", "0000", "0000"), new PaintFilter(null, pattern, offsetX, offsetY, gap), 1));
    }

    [Fact]
    public void RecolourAndDitherTogetherKeepOtherInks()
    {
        var checker = DitherPattern.Preset(DitherPattern.IndexOf("Checker"));
        // Only ink 0 pixels change: checker cells become 1, the rest take the gap ink 3, and the
        // 5s stay.
        Assert.Equal(["1535", "5131"], PlotAll(Make("0535", "5000"), new PaintFilter(0, checker, 0, 0, 3), 1));
    }

    [Fact]
    public void FillThroughTheFilterPaintsTheClickedArea()
    {
        // As the fill tool does in dither mode: the area is found first, then filtered.
        var image = Make("00030", "00030", "33330");
        var filter = new PaintFilter(null, DitherPattern.Preset(DitherPattern.IndexOf("Checker")), 0, 0, null);
        // Only the ink 0 area joined to (1, 1) is dithered; the right column, walled off by ink 3,
        // stays 0.
        Raster.FloodRegion(image, 1, 1, (x, y) => filter.Plot(image, x, y, 1));
        Assert.Equal(["10130", "01030", "33330"], Rows(image));
    }

    [Fact]
    public void EveryStoredKeyGivesAValidIndex()
    {
        var presets = DitherPattern.Presets;
        // Every preset key gives back its own index, and an unknown key falls back to Checker.
        for (int i = 0; i < presets.Count; i++) Assert.Equal(i, DitherPattern.IndexOf(presets[i].Key));
        Assert.Equal("Checker", presets[DitherPattern.IndexOf("NoSuchPattern")].Key);
        Assert.Equal(0.5, presets[DitherPattern.IndexOf("Checker")].Density);
        // Cells wrap at 4 both ways.
        var dot = presets[DitherPattern.IndexOf("Ordered1")];
        Assert.True(dot.IsSet(-4, 8) && !dot.IsSet(-1, 0));
    }
}
