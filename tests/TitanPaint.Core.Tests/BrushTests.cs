using TitanPaint.Core.Imaging;
using TitanPaint.Core.Tools;
using static TitanPaint.Core.Tests.Pictures;

namespace TitanPaint.Core.Tests;

public class BrushTests
{
    // A U upside down: its path runs round the outside and back up through the middle.
    static readonly List<(int X, int Y)> Arch = [(0, 0), (4, 0), (4, 4), (3, 4), (3, 1), (1, 1), (1, 4), (0, 4)];

    [Fact]
    public void CutBrushStampsWithItsHandleUnderThePointer()
    {
        var picture = Make("0000", "0120", "0310", "0000");
        var brush = Brush.Cut(picture, 2, 2, 1, 1)!;
        Assert.Equal(["12", "31"], Rows(brush));

        // Ink 3 is the paper: it leaves the picture alone.
        var target = Make("0000", "0000", "0000", "0000");
        brush.Stamp(target, 2, 2, 3, null, null);
        Assert.Equal(["0000", "0000", "0012", "0001"], Rows(target));
    }

    [Fact]
    public void CutOfNothingIsNullAndCutsClipAtTheEdges()
    {
        var picture = Make("0123", "4567");
        Assert.Null(Brush.Cut(picture, 4, 0, 9, 9));
        Assert.Null(Brush.CutLasso(picture, [(-5, -5), (-1, -5), (-1, -1)]));
        Assert.Equal(["01"], Rows(Brush.Cut(picture, -3, -3, 1, 0)!));
        Assert.Equal(["3", "7"], Rows(Brush.CutLasso(picture, [(3, 0), (8, 0), (8, 5), (3, 5)])!));
    }

    [Fact]
    public void LassoTakesThePixelsOnAndInsideItsPath()
    {
        var picture = Make("11111", "11111", "11111", "11111", "11111", "11111");
        Assert.Equal(["11111", "11111", "11.11", "11.11", "11.11"], Rows(Brush.CutLasso(picture, Arch)!));
        // A slanted side: the pixels under the line and inside it, none beyond.
        Assert.Equal(["1111", "111.", "11..", "1..."], Rows(Brush.CutLasso(picture, [(0, 0), (3, 0), (0, 3)])!));

        Brush.ClearLasso(picture, Arch, 0);
        Assert.Equal(["00000", "00000", "00100", "00100", "00100", "11111"], Rows(picture));
    }

    [Fact]
    public void RotatedBrushTurnsAsSeenOnScreen()
    {
        var brush = Brush.Cut(Make("1100", "0023"), 0, 0, 3, 1)!;
        Assert.Equal(["1100", "0023"], Rows(brush.Rotate(0, 4, 2)));
        // A quarter turn clockwise: the top row becomes the right-hand column.
        Assert.Equal(["01", "01", "20", "30"], Rows(brush.Rotate(90, 1, 1)));
        // On pixels twice as wide as high, 16 × 4 screen units turn to 4 × 16: one pixel by eight.
        Assert.Equal(["0", "0", "0", "0", "2", "2", "3", "3"], Rows(brush.Rotate(90, 4, 2)));
        // The corners a half-quarter turn opens up are no pixel.
        var turned = brush.Rotate(45, 1, 1);
        Assert.Equal(255, turned[0, 0]);
        Assert.Equal(255, turned[turned.Width - 1, turned.Height - 1]);
    }

    [Theory]
    [InlineData(2.0, new[] { "1100", "1100", "0022", "0022" })]
    [InlineData(0.1, new[] { "2" })]
    public void ScaledBrushKeepsAtLeastOnePixel(double factor, string[] rows)
    {
        Assert.Equal(rows, Rows(Brush.Cut(Make("10", "02"), 0, 0, 1, 1)!.Scale(factor)));
    }

    [Fact]
    public void TransformsKeepThePointsWithNoPixel()
    {
        var brush = Brush.CutLasso(Make("123", "123", "123"), [(0, 0), (2, 0), (0, 2)])!;
        Assert.Equal(["123", "12.", "1.."], Rows(brush));
        Assert.Equal(["321", ".21", "..1"], Rows(brush.FlipHorizontal()));
        Assert.Equal(["1..", "12.", "123"], Rows(brush.FlipVertical()));
        Assert.Equal(["177", "17.", "1.."], Rows(brush.Silhouette(1, 7)));
        Assert.Equal(["321", "32.", "3.."], Rows(brush.Remap([0, 3, 2, 1])));
    }

    [Fact]
    public void StampInSilhouetteOrRecolourChangesOnlyWhatItMay()
    {
        var brush = Brush.Cut(Make("123", "123", "123"), 0, 0, 2, 2)!;
        var picture = Make("0000", "0505", "0000");
        brush.Stamp(picture, 1, 1, 2, 7, null);
        Assert.Equal(["7070", "7575", "7070"], Rows(picture));

        // The recolour test is asked only about pixels on the picture.
        picture = Make("0000", "0505", "0000");
        brush.Stamp(picture, 3, 0, 0, null, (x, y) => picture[x, y] == 5);
        Assert.Equal(["0000", "0502", "0000"], Rows(picture));
        // The preview keeps the pixels over the picture that the test accepts.
        Assert.Equal(["12.", "1..", "12."], Rows(brush.MaskedAt(picture, 3, 1, (x, y) => picture[x, y] == 0)));
    }
}
