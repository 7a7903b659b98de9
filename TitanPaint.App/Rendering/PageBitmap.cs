using System;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using TitanPaint.Core.Hardware;
using TitanPaint.Core.Imaging;

namespace TitanPaint.App.Rendering;

/// <summary>
/// A <see cref="WriteableBitmap"/> kept in step with an <see cref="IndexedImage"/>. The
/// pixel conversion lives in the core; this class only manages the bitmap surface.
/// </summary>
public sealed class PageBitmap
{
    private int[] buffer = Array.Empty<int>();

    public WriteableBitmap Bitmap { get; private set; } = null!;

    /// <summary>
    /// Re-renders the whole page.
    /// </summary>
    public void Update(IndexedImage image, Palette palette, DisplayProfile profile)
    {
        // The bitmap and buffer are rebuilt only when the page size changes; otherwise both are
        // reused, so repeated renders of one page allocate nothing.
        if (Bitmap is null || Bitmap.PixelWidth != image.Width || Bitmap.PixelHeight != image.Height)
        {
            Bitmap = new WriteableBitmap(image.Width, image.Height, 96, 96, PixelFormats.Bgr32, null);
            buffer = new int[image.Width * image.Height];
        }

        ImageRenderer.Render(image, palette, profile, buffer);
        // Stride is width × 4 because Bgr32 packs one pixel per int, e.g. a 320-pixel row is 1280
        // bytes.
        Bitmap.WritePixels(new System.Windows.Int32Rect(0, 0, image.Width, image.Height), buffer,
            image.Width * 4, 0);
    }

    public static Color ToColor(HardwareColor color, DisplayProfile profile)
    {
        var rgb = color.GetDisplayRgb(profile);
        return Color.FromRgb(rgb.R, rgb.G, rgb.B);
    }

    public static SolidColorBrush ToBrush(HardwareColor color, DisplayProfile profile)
    {
        var brush = new SolidColorBrush(ToColor(color, profile));
        // Frozen brushes are immutable and can be shared across swatches and threads without
        // change tracking.
        brush.Freeze();
        return brush;
    }

    /// <summary>Black or white, whichever reads best over a colour (used for swatch numbers).</summary>
    public static Brush ContrastBrush(HardwareColor color, DisplayProfile profile)
    {
        var rgb = color.GetDisplayRgb(profile);
        // Weighted luminance on a 0–255 scale; above 140 black text reads better, so pure yellow
        // (about 226) gets black and pure blue (about 29) gets white.
        double luminance = 0.299 * rgb.R + 0.587 * rgb.G + 0.114 * rgb.B;
        return luminance > 140 ? Brushes.Black : Brushes.White;
    }
}
