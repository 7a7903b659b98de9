namespace TitanPaint.Core.Hardware;

/// <summary>
/// Where things live. Two coordinate systems meet here and getting them wrong
/// puts everything vertically backwards.
///
/// The CPC's own drawing commands use a y axis that points up, with (0,0) at
/// the bottom left. This app stores its pictures top row first and converts at
/// the edges.
/// </summary>
public static class CpcCoordinates
{
    /// <summary>
    /// Converts a position from this app's own grid (top-down, as drawn on
    /// screen and stored) to CPC pixel coordinates (bottom-up).
    /// </summary>
    public static (int X, int Y) ToCpcPixel(ScreenFormat format, int x, int yFromTop)
    {
        // Flips the y axis: on a 200-line screen, top row 0 becomes CPC row 199.
        return (x, format.Height - 1 - yFromTop);
    }

    /// <summary>
    /// Converts a CPC pixel position (bottom-up) to this app's own grid
    /// (top-down).
    /// </summary>
    public static (int X, int Y) FromCpcPixel(ScreenFormat format, int x, int yFromBottom)
    {
        // The flip is its own inverse, so this formula matches ToCpcPixel.
        return (x, format.Height - 1 - yFromBottom);
    }

    /// <summary>
    /// Converts a position in this app's own grid to BASIC graphics units
    /// (what PLOT and DRAW accept): a pixel is the mode's pixel width in units
    /// wide and two units tall, with y pointing up. Returns null for layouts
    /// other than the plain screen grid.
    /// </summary>
    public static (int X, int Y)? ToBasicGraphics(ScreenFormat format, int x, int yFromTop)
    {
        if (format.Layout != ScreenLayout.Standard)
        {
            return null;
        }
        // Each pixel spans PixelWidthUnits units across and two units down, so the top-left pixel
        // on 200 lines maps to (0, 398).
        return (x * ScreenModeInfo.PixelWidthUnits(format.Mode), (format.Height - 1 - yFromTop) * ScreenModeInfo.PixelHeightUnits);
    }
}
