using TitanPaint.Core.Imaging;

namespace TitanPaint.Core.Tools;

/// <summary>
/// What a stroke in the recolour or dither mode does to each pixel it plots: recolour limits
/// which pixels change, dither chooses by a repeating tile which of them take the ink, and fill
/// gaps paints the tile's holes in another ink. Any of them can be on at once.
/// </summary>
public sealed class PaintFilter(byte? recolour, DitherPattern? pattern, int offsetX, int offsetY, byte? gapInk)
{
    /// <summary>Plots one pixel through the filter; points outside the picture are ignored.</summary>
    public void Plot(IndexedImage image, int x, int y, byte ink)
    {
        // Only a pixel that is in the recolour ink now may change.
        if (!image.Contains(x, y) || recolour is { } only && image[x, y] != only) return;
        // The offsets say which cell of the tile lands on the picture's origin.
        if (pattern is null || pattern.IsSet(x + offsetX, y + offsetY))
            image[x, y] = ink;
        else if (gapInk is { } gap)
            image[x, y] = gap;
    }
}
