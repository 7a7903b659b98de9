/*
 * Checks the Raster drawing routines on small images: rectangle, ellipse and line outlines, filled
 * shapes clipped at the edges, the four-way flood fill and the spray. Several tests plot by
 * incrementing the pixel, so any pixel drawn twice shows as 2.
 */
using TitanPaint.Core.Imaging;
using TitanPaint.Core.Tools;
using static TitanPaint.Core.Tests.Pictures;

namespace TitanPaint.Core.Tests;

public class RasterTests
{
    [Fact]
    public void ShapesAreDrawnBetweenCornersInEitherOrder()
    {
        var rectangle = Make("0000000", "0000000", "0000000", "0000000", "0000000");
        var ellipse = rectangle.Clone();
        // The corners come bottom-right first, to show that order does not matter.
        Raster.Rectangle(rectangle, 5, 3, 1, 1, 1, false);
        Raster.Ellipse(5, 3, 1, 1, false, (x, y) => ellipse[x, y]++);

        Assert.Equal(["0000000", "0111110", "0100010", "0111110", "0000000"], Rows(rectangle));
        // Each pixel once: a pixel plotted twice would read 2.
        Assert.Equal(["0000000", "0011100", "0100010", "0011100", "0000000"], Rows(ellipse));
    }

    [Fact]
    public void LineJoinsBothEndsWithoutGaps()
    {
        var image = new IndexedImage(8, 4, 16);
        // From (7, 3) back to (0, 0), eight columns over four rows gives two pixels a row.
        Raster.Line(7, 3, 0, 0, (x, y) => image[x, y]++);
        Assert.Equal(["11000000", "00110000", "00001100", "00000011"], Rows(image));
    }

    [Theory]
    [InlineData(1, 1)]
    [InlineData(2, 9)]
    [InlineData(12, 4)]
    public void EllipseTouchesEachSideOfItsBoxAndPlotsEachPixelOnce(int width, int height)
    {
        foreach (var filled in new[] { false, true })
        {
            var plotted = new List<(int X, int Y)>();
            // The box is 3 to 3 + width − 1 across and 5 to 5 + height − 1 down, and the points
            // must reach every side.
            Raster.Ellipse(3, 5, 3 + width - 1, 5 + height - 1, filled, (x, y) => plotted.Add((x, y)));
            Assert.Equal(plotted.Count, plotted.Distinct().Count());
            Assert.Equal((3, 5, 3 + width - 1, 5 + height - 1),
                (plotted.Min(p => p.X), plotted.Min(p => p.Y), plotted.Max(p => p.X), plotted.Max(p => p.Y)));
        }
    }

    [Fact]
    public void FilledShapesClipAtThePicturesEdges()
    {
        var image = new IndexedImage(4, 3, 16);
        // Only the part inside the 4 by 3 picture is drawn, and the ink 2 ellipse goes on after,
        // over the rectangle.
        Raster.Rectangle(image, -5, -5, 1, 0, 1, true);
        Raster.Ellipse(image, 1, -4, 9, 2, 2, true);
        Assert.Equal(["1222", "0022", "0002"], Rows(image));
    }

    [Fact]
    public void FillTakesTheClickedInksAreaAndNoCorners()
    {
        var image = Make("0010", "0101", "1000");
        // The fill spreads only up, down, left and right, so the 0 at (2, 1), reachable from (1,
        // 0) only diagonally, stays.
        Raster.FloodFill(image, 0, 0, 2);
        Assert.Equal(["2210", "2101", "1000"], Rows(image));
    }

    [Fact]
    public void SprayPutsItsPointsWithinTheEllipse()
    {
        var points = new List<(int X, int Y)>();
        // A fixed seed keeps the 300 points the same on every run.
        Raster.Spray(10, 20, 3.0, 6.0, 300, new Random(1), (x, y) => points.Add((x, y)));
        Assert.Equal(300, points.Count);
        Assert.All(points, p => Assert.True(Math.Abs(p.X - 10) <= 3 && Math.Abs(p.Y - 20) <= 6));
        // Not all along one axis: both radii are used.
        Assert.Contains(points, p => Math.Abs(p.X - 10) >= 2);
        Assert.Contains(points, p => Math.Abs(p.Y - 20) >= 4);
    }
}
