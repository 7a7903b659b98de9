/*
 * Checks ImageConverter.Convert, which turns ARGB pixels into an indexed image in the project's
 * format and returns it with the palette used. The tests cover the scaling modes, keeping the
 * given palette or choosing one from the picture, the two dithers, and the brightness, contrast,
 * saturation and red adjustments. The pictures are tiny ARGB arrays, so each expected ink can be
 * worked out by hand.
 */
using TitanPaint.Core.Hardware;
using TitanPaint.Core.Imaging;

namespace TitanPaint.Core.Tests;

public class ImportTests
{
    private static readonly ScreenFormat Mode1 = ScreenFormat.Standard(ScreenMode.Mode1);

    /// <summary>
    /// The height is the pixel count divided by the width, so the array must hold whole rows.
    /// </summary>
    private static IndexedImage Import(int[] argb, int width, ScreenFormat format, Palette palette, ImportOptions options)
        => ImageConverter.Convert(argb, width, argb.Length / width, format, palette, options).Image;

    /// <summary>
    /// Counts the pixels that hold the given ink.
    /// </summary>
    private static int Count(IndexedImage image, int ink) => image.Pixels.ToArray().Count(p => p == ink);

    [Fact]
    public void PictureInTheInksColoursImportsAsThoseInks()
    {
        // Black, bright blue, bright white and bright red: the mode 1 inks.
        int[] bands = [unchecked((int)0xFF000000), unchecked((int)0xFF0000FF), -1, unchecked((int)0xFFFF0000)];
        var palette = DefaultPalettes.Create(MachineKind.Classic, ScreenMode.Mode1);

        // The four bands stretch over 320 columns, 80 each, so column x takes ink x / 80 on
        // whichever row is checked.
        var (image, chosen) = ImageConverter.Convert(bands, 4, 1, Mode1, palette,
            new ImportOptions(ImportScale.Stretch, ImportPalette.Keep, ImportDither.None));

        // With Keep, the palette returned is an equal copy, not the instance passed in.
        Assert.Equal(palette, chosen);
        Assert.NotSame(palette, chosen);
        for (int x = 0; x < Mode1.Width; x++)
            Assert.Equal(x / 80, image[x, x % Mode1.Height]);
    }

    // A 10 by 10 white square on a 640 by 400 unit screen: fit is 400 units high, centred.
    [Theory]
    [InlineData(ImportScale.Fit, 60, 0, 259, 199)]
    [InlineData(ImportScale.Actual, 0, 0, 9, 9)]
    public void FitCentresAndActualCopiesFromTheCorner(ImportScale scale, int x0, int y0, int x1, int y1)
    {
        var image = Import(Enumerable.Repeat(-1, 100).ToArray(), 10, Mode1,
            DefaultPalettes.Create(MachineKind.Classic, ScreenMode.Mode1),
            new ImportOptions(scale, ImportPalette.Keep, ImportDither.None));

        // White maps to ink 2 here, and the white area must be exactly the box between the two
        // corners; with fit it is 200 pixels square, starting at column (320 − 200) / 2 = 60.
        Assert.Equal((x1 - x0 + 1) * (y1 - y0 + 1), Count(image, 2));
        Assert.Equal(2, image[x0, y0]);
        Assert.Equal(2, image[x1, y1]);
    }

    [Theory]
    [InlineData(MachineKind.Classic, 0xFFFF0000, 0xFF00FF00, "6 18")]
    [InlineData(MachineKind.Plus, 0xFFFF8800, 0xFF000033, "0,0,3 15,8,0")]
    public void OptimalPaletteTakesThePicturesColoursDarkestFirst(MachineKind machine, uint left, uint right, string inks)
    {
        var palette = DefaultPalettes.Create(machine, ScreenMode.Mode2);
        var format = ScreenFormat.Standard(ScreenMode.Mode2);

        // Optimal picks the picture's two colours, darkest first: on a Classic red comes before
        // green, so the left pixel is ink 0; on a Plus the dark blue comes first, so the orange
        // left pixel is ink 1.
        var (image, chosen) = ImageConverter.Convert([(int)left, (int)right], 2, 1, format, palette,
            new ImportOptions(ImportScale.Stretch, ImportPalette.Optimal, ImportDither.None));

        string Name(HardwareColor c) => machine == MachineKind.Classic ? $"{c.FirmwareNumber}" : $"{c.Red},{c.Green},{c.Blue}";
        Assert.Equal(inks, $"{Name(chosen[0])} {Name(chosen[1])}");
        // The palette passed in is left as it was.
        Assert.Equal(DefaultPalettes.Create(machine, ScreenMode.Mode2), palette);
        int leftInk = machine == MachineKind.Classic ? 0 : 1;
        Assert.Equal(leftInk, image[0, 0]);
        Assert.Equal(1 - leftInk, image[format.Width - 1, 0]);
    }

    [Theory]
    [InlineData(MachineKind.Classic, "0 1 2 26")]
    [InlineData(MachineKind.Plus, "0,0,0 0,0,0 0,0,0 15,15,15")]
    public void FlatPictureFillsTheOtherInks(MachineKind machine, string inks)
    {
        // One white pixel leaves three inks to fill: a Classic gets firmware 0, 1 and 2 before
        // white, and a Plus gets three blacks.
        var (_, chosen) = ImageConverter.Convert([-1], 1, 1, Mode1, DefaultPalettes.Create(machine, ScreenMode.Mode1),
            new ImportOptions(ImportScale.Stretch, ImportPalette.Optimal, ImportDither.None));

        string Name(HardwareColor c) => machine == MachineKind.Classic ? $"{c.FirmwareNumber}" : $"{c.Red},{c.Green},{c.Blue}";
        Assert.Equal(inks, string.Join(" ", Enumerable.Range(0, 4).Select(i => Name(chosen[i]))));
    }

    // Mid grey, nearer white than black, comes out half and half.
    [Theory]
    [InlineData(ImportDither.FloydSteinberg)]
    [InlineData(ImportDither.Ordered)]
    public void DitherMixesInksForInBetweenColours(ImportDither dither)
    {
        var format = ScreenFormat.Standard(ScreenMode.Mode2);
        // A single mid-grey pixel is stretched over the whole mode 2 screen of black and white
        // inks.
        var image = Import([unchecked((int)0xFF808080)], 1, format, DefaultPalettes.Create(MachineKind.Classic, ScreenMode.Mode2),
            new ImportOptions(ImportScale.Stretch, ImportPalette.Keep, dither));

        Assert.InRange((double)Count(image, 1) / image.Pixels.Length, 0.45, 0.55);
        // Ordered dither lays a fixed pattern, so two neighbouring pixels are known.
        if (dither == ImportDither.Ordered)
            Assert.Equal((0, 1), (image[4, 4], image[5, 4]));
    }

    [Theory]
    [InlineData(0x00FFFFFF, 0, 0, 0, 0, 0)]
    [InlineData(0xFF000000, 100, 0, 0, 0, 2)]
    [InlineData(0xFF000000, 0, -100, 0, 0, 2)]
    [InlineData(0xFFFF0000, 0, 0, -100, 0, 0)]
    [InlineData(0xFF000000, 0, 0, 0, 100, 3)]
    public void AdjustmentsAndTransparencyChangeTheColourImported(uint argb, int brightness, int contrast, int saturation,
        int red, int ink)
    {
        var image = Import([(int)argb], 1, Mode1, DefaultPalettes.Create(MachineKind.Classic, ScreenMode.Mode1),
            new ImportOptions(ImportScale.Stretch, ImportPalette.Keep, ImportDither.None,
                new ImageAdjust(brightness, contrast, saturation, Red: red)));

        // Each row expects every pixel in one ink: a fully transparent pixel gives ink 0, black
        // raised by brightness or flattened by contrast gives ink 2, red drained of saturation
        // gives 0, and black with red added gives ink 3.
        Assert.Equal(Mode1.Width * Mode1.Height, Count(image, ink));
    }
}
