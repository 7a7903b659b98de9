namespace TitanPaint.Core.Hardware;

/// <summary>Facts about the hardware display modes.</summary>
public static class ScreenModeInfo
{
    /// <summary>Inks a mode shows at once.</summary>
    public static int InkCount(this ScreenMode mode) => mode switch
    {
        ScreenMode.Mode0 => 16,
        ScreenMode.Mode1 => 4,
        ScreenMode.Mode2 => 2,
        _ => throw new ArgumentOutOfRangeException(nameof(mode)),
    };

    /// <summary>Pixels in one display byte.</summary>
    public static int PixelsPerByte(this ScreenMode mode) => mode switch
    {
        ScreenMode.Mode0 => 2,
        ScreenMode.Mode1 => 4,
        ScreenMode.Mode2 => 8,
        _ => throw new ArgumentOutOfRangeException(nameof(mode)),
    };

    /// <summary>The pixel's width in monitor display units.</summary>
    public static int PixelWidthUnits(this ScreenMode mode) => mode switch
    {
        ScreenMode.Mode0 => 4,
        ScreenMode.Mode1 => 2,
        ScreenMode.Mode2 => 1,
        _ => throw new ArgumentOutOfRangeException(nameof(mode)),
    };

    /// <summary>A pixel's height in monitor display units.</summary>
    public const int PixelHeightUnits = 2;
}
