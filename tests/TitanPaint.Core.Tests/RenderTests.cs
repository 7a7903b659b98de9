/*
 * Checks PNG export scaling: RealAspectScale gives the whole-number factors that make a mode's
 * pixels square, and RenderScaled draws each pixel as a block of that size in its palette colour.
 */
using TitanPaint.Core.Hardware;
using TitanPaint.Core.Imaging;
using TitanPaint.Core.Projects;

namespace TitanPaint.Core.Tests;

public class RenderTests
{
    [Theory]
    [InlineData(ScreenMode.Mode0, 2, 1, unchecked((int)0xFFFFFF80))]
    [InlineData(ScreenMode.Mode1, 1, 1, unchecked((int)0xFF0000FF))]
    [InlineData(ScreenMode.Mode2, 1, 2, unchecked((int)0xFFFFFFFF))]
    public void PngExportMakesPixelsSquareInTheirColours(ScreenMode mode, int scaleX, int scaleY, int ink1)
    {
        var project = new Project(MachineKind.Classic, ScreenFormat.Standard(mode));
        var image = project.ActivePage.Image;
        image[1, 1] = 1;

        var (sx, sy) = ImageRenderer.RealAspectScale(mode);
        var (width, height, pixels) = ImageRenderer.RenderScaled(image, project.Palette, default, sx, sy);

        Assert.Equal((scaleX, scaleY), (sx, sy));
        // Pixel width in units times sy equals pixel height times sx: mode 0 takes (2, 1), mode 1
        // (1, 1) and mode 2 (1, 2).
        Assert.Equal(mode.PixelWidthUnits() * sy, ScreenModeInfo.PixelHeightUnits * sx);
        Assert.Equal((image.Width * sx, image.Height * sy), (width, height));
        for (int y = 0; y < 2 * sy; y++)
            for (int x = 0; x < 2 * sx; x++)
                Assert.Equal(x >= sx && y >= sy ? ink1 : unchecked((int)0xFF000000), pixels[y * width + x]);
    }
}
