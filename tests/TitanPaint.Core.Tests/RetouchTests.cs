/*
 * Checks the Retouch operations on tiny four-ink pictures written as strings: outlining,
 * straightening lines pixel by pixel, wiping small patches, counting elements, finding the
 * background, shading lighter or darker, and antialiasing. Each editing operation reads a source,
 * writes a target clone within a zone given as a PixelRect, and returns how many pixels it
 * changed. Light steps are worked out from the palette, and the transparent-zero option keeps ink
 * 0 out of them.
 */
using TitanPaint.Core.Hardware;
using TitanPaint.Core.Imaging;
using TitanPaint.Core.Tools;

namespace TitanPaint.Core.Tests;

public class RetouchTests
{
    // Rows split by '/', one digit an ink, '.' for ink 0.
    private static IndexedImage Picture(string rows)
    {
        var lines = rows.Split('/');
        var image = new IndexedImage(lines[0].Length, lines.Length, 4);
        for (int y = 0; y < lines.Length; y++)
            for (int x = 0; x < lines[y].Length; x++)
                image[x, y] = (byte)(lines[y][x] == '.' ? 0 : lines[y][x] - '0');
        return image;
    }

    /// <summary>
    /// The inverse of Picture, printing ink 0 as '.'.
    /// </summary>
    private static string Text(IndexedImage image) => string.Join("/", Enumerable.Range(0, image.Height).Select(y =>
        string.Concat(Enumerable.Range(0, image.Width).Select(x => image[x, y] == 0 ? '.' : (char)('0' + image[x, y])))));

    // Black, grey, white and dark red.
    private static Palette Greys()
    {
        var palette = new Palette(MachineKind.Classic);
        palette[1] = HardwareColor.Classic(13);
        palette[2] = HardwareColor.Classic(26);
        palette[3] = HardwareColor.Classic(3);
        return palette;
    }

    [Fact]
    public void RetouchMenuAndBrushesChangeTheDrawing()
    {
        // A 3 by 3 white block at (1, 1) and one dark red pixel at (9, 3), on ink 0.
        var source = Picture(".........../.222......./.222......./.222.....3./...........");
        var whole = PixelRect.Whole(source);
        var target = source.Clone();

        Assert.Equal(0, Retouch.Background(source, whole));
        Assert.Equal(2, Retouch.CountElements(source, 0, whole));
        // A square one-pixel ring goes outside each element: 5 × 5 − 9 = 16 round the block and 3
        // × 3 − 1 = 8 round the dot.
        Assert.Equal(16 + 8, Retouch.Outline(source, target, 1, 1, 1, true, true, 0, whole));
        Assert.Equal("11111....../12221....../12221...111/12221...131/11111...111", Text(target));
        target = source.Clone();
        // With isolated pixels asked for, the lone dot is the one pixel removed; a CleanUp of
        // size-1 patches does the same.
        Assert.Equal(1, Retouch.PixelPerfect(source, target, new PixelPerfectOptions(true, true, true, 3), whole));
        Assert.Equal(0, target[9, 3]);
        target = source.Clone();
        Assert.Equal(1, Retouch.CleanUp(source, target, 1, true, whole));
        Assert.Equal(0, target[9, 3]);

        // With black, grey, white and dark red, the lighter steps go 0 to 1, 1 to 2 and 3 to 1,
        // with none from white; the darker steps go 1 to 0, 2 to 1 and 3 to 0, with none from
        // black.
        var (lighter, darker) = Retouch.LightSteps(Greys(), 4);
        Assert.Equal([1, 2, -1, 1], lighter);
        Assert.Equal([-1, 0, 1, 0], darker);
        // The target has 55 pixels; the 9 white ones have no lighter step, so the other 46 change.
        Assert.Equal(source.Width * source.Height - 9, Retouch.ShadeArea(target, lighter, whole));
        Assert.Equal("11111111111/12221111111/12221111111/12221111111/11111111111", Text(target));
        var shaded = source.Clone();
        // Darkening turns the white block grey, ink 0 has no darker step, and the dark red dot
        // stays.
        Retouch.Shade(source, shaded, darker, 2, 2, 3, 3, new bool[source.Width * source.Height]);
        Assert.Equal(".........../.111......./.111......./.111.....3./...........", Text(shaded));

        var edge = Picture("..22/..22/..22");
        // The ink 0 column beside the white becomes grey on each of the three rows.
        Assert.Equal(3, Retouch.Antialias(edge, Greys(), 2, 1, 3, 3));
        Assert.Equal("..12/..12/..12", Text(edge));
    }

    // A 3 by 3 block in the middle of 9 by 9: round brushes leave the corners out, zero is no brush.
    [Theory]
    [InlineData(1, 1, true, false, 8, 12)]
    [InlineData(2, 1, true, false, 8, 18)]
    [InlineData(0, 1, false, false, 8, 6)]
    [InlineData(0, 0, true, true, 8, 0)]
    [InlineData(1, 1, true, true, 3, 7)]
    [InlineData(1, 1, false, true, 8, 8)]
    public void OutlineFollowsTheBrushSideAndZone(int widthX, int widthY, bool outside, bool square, int zoneBottom, int changed)
    {
        var source = new IndexedImage(9, 9, 4);
        for (int y = 3; y < 6; y++)
            for (int x = 3; x < 6; x++)
                source[x, y] = 2;
        var target = source.Clone();

        // With zoneBottom 3, the square ring outside rows 2 to 6 is cut to row 2's five pixels and
        // row 3's two sides, 7 in all; inside, a square brush takes the block's 8 edge pixels.
        Assert.Equal(changed, Retouch.Outline(source, target, 1, widthX, widthY, outside, square, 0, new PixelRect(0, 0, 8, zoneBottom)));
        Assert.Equal(changed, target.Pixels.ToArray().Count(p => p == 1));
    }

    [Theory]
    [InlineData("....../.11.../..11../......", true, false, false, "....../.1..../..11../......")]
    [InlineData("...../.111./.1.../.1.../.....", true, false, false, "...../.111./.1.../.1.../.....")]
    [InlineData("...../..1../11111/.....", false, true, false, "...../...../11111/.....")]
    [InlineData("...../11.11/11111/.....", false, true, false, "...../11111/11111/.....")]
    [InlineData("..../.1../..../....", true, true, false, "..../.1../..../....")]
    public void PixelPerfectStraightensOnlyWhatItIsAskedTo(string picture, bool corners, bool bumps, bool isolated, string expected)
    {
        // Corners alone removes the extra pixel at a step but keeps a true corner; bumps fills a
        // one-pixel dent or removes a one-pixel bump; a lone pixel stays when isolated is off.
        var source = Picture(picture);
        var target = source.Clone();

        Retouch.PixelPerfect(source, target, new PixelPerfectOptions(corners, bumps, isolated, 1), PixelRect.Whole(source));

        Assert.Equal(expected, Text(target));
    }

    // Diagonal neighbours join a patch only when asked; a patch takes the colour touching it most;
    // a patch that runs out of the zone stays.
    [Theory]
    [InlineData("...../.1.../..1../.....", 1, true, 4, "...../.1.../..1../.....")]
    [InlineData("...../.1.../..1../.....", 1, false, 4, "...../...../...../.....")]
    [InlineData("...../.1.../..1../.....", 2, true, 4, "...../...../...../.....")]
    [InlineData("...../.333./.323./.....", 1, false, 4, "...../.333./.333./.....")]
    [InlineData("...../.1.../..1../.....", 2, true, 1, "...../.1.../..1../.....")]
    public void CleanUpWipesSmallPatchesInTheZone(string picture, int size, bool diagonals, int zoneRight, string expected)
    {
        var source = Picture(picture);
        var target = source.Clone();

        // The zone runs from column 0 to zoneRight and from row 0 to row 3.
        Retouch.CleanUp(source, target, size, diagonals, new PixelRect(0, 0, zoneRight, 3));

        Assert.Equal(expected, Text(target));
    }

    [Fact]
    public void ElementsJoinDiagonallyButNotAcrossTheZoneEdge()
    {
        var cross = Picture("2.2/.2./2.2");

        // Diagonals join the cross into one element, but a zone of column 0 alone splits its two
        // corners apart.
        Assert.Equal(1, Retouch.CountElements(cross, 0, PixelRect.Whole(cross)));
        Assert.Equal(2, Retouch.CountElements(cross, 0, new PixelRect(0, 0, 0, 2)));
        var tie = Picture("3311");
        // Two inks tie with two pixels each and ink 1 is returned; a zone wholly off the picture
        // gives 0.
        Assert.Equal(1, Retouch.Background(tie, PixelRect.Whole(tie)));
        Assert.Equal(0, Retouch.Background(cross, new PixelRect(5, 5, 9, 9)));
    }

    [Fact]
    public void TransparentZeroIsNeitherAStepNorPartOfTheBlend()
    {
        // With ink 0 transparent, it gets no steps and is no step's target, so grey darkens to
        // dark red and dark red has no darker step.
        var (lighter, darker) = Retouch.LightSteps(Greys(), 4, transparentZero: true);
        Assert.Equal([-1, 2, -1, 1], lighter);
        Assert.Equal([-1, 3, 1, -1], darker);

        var sprite = Picture("..22/..22/..22");
        // Nothing blends into transparent ink 0, so no pixel changes.
        Assert.Equal(0, Retouch.Antialias(sprite, Greys(), 2, 1, 3, 3, transparentZero: true));
        var shaded = sprite.Clone();
        // Only column 3, rows 0 to 1, lies in the zone, so the third row keeps its white.
        Retouch.Shade(sprite, shaded, darker, 2, 1, 3, 3, new bool[12], new PixelRect(3, 0, 3, 1));
        Assert.Equal("..21/..21/..22", Text(shaded));
    }
}
