using TitanPaint.Core.Hardware;

namespace TitanPaint.Core.Imaging;

public static class ImageRenderer
{
    /// <summary>ARGB per ink, resolved through the palette and the render display.</summary>
    public static int[] InkTable(Palette palette, DisplayProfile profile)
    {
        // The table always has 16 entries, whatever the mode, because every ink number 0-15 must
        // resolve.
        var table = new int[Palette.InkSlots];
        for (int i = 0; i < table.Length; i++)
        {
            table[i] = palette[i].GetDisplayRgb(profile).ToArgb();
        }
        return table;
    }

    /// <summary>Renders one pixel per source pixel (Actual size).</summary>
    public static void Render(IndexedImage image, Palette palette, DisplayProfile profile, Span<int> target)
    {
        // The target must have room for width times height ARGB values in the same row-major
        // order.
        if (target.Length < image.Width * image.Height)
        {
            throw new ArgumentException("Target buffer too small.", nameof(target));
        }

        var table = InkTable(palette, profile);
        var pixels = image.Pixels;
        for (int i = 0; i < pixels.Length; i++)
        {
            target[i] = table[pixels[i]];
        }
    }

    /// <summary>Renders with the given integer scale per axis (Real aspect: 2:1 horizontally in MODE 0).</summary>
    public static (int Width, int Height, int[] Pixels) RenderScaled(
        IndexedImage image, Palette palette, DisplayProfile profile, int scaleX, int scaleY)
    {
        if (scaleX < 1 || scaleY < 1)
        {
            // Either scale below 1 is rejected, though the exception names only scaleX.
            throw new ArgumentOutOfRangeException(nameof(scaleX));
        }

        var table = InkTable(palette, profile);
        int outW = image.Width * scaleX, outH = image.Height * scaleY;
        var pixels = new int[outW * outH];
        for (int y = 0; y < outH; y++)
        {
            for (int x = 0; x < outW; x++)
            {
                // Integer division repeats each source pixel scaleX times across and scaleY times
                // down.
                pixels[y * outW + x] = table[image[x / scaleX, y / scaleY]];
            }
        }
        return (outW, outH, pixels);
    }

    /// <summary>The scale that makes this mode square on a normal set.</summary>
    public static (int X, int Y) RealAspectScale(ScreenMode mode) => mode switch
    {
        ScreenMode.Mode0 => (2, 1),
        ScreenMode.Mode1 => (1, 1),
        _ => (1, 2)
    };
}
