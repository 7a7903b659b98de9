/*
 * Bundles the scale, palette, dither and optional colour-adjustment choices for an import.
 */
namespace TitanPaint.Core.Imaging;

public sealed record ImportOptions(
    ImportScale Scale,
    ImportPalette Palette,
    ImportDither Dither,
    ImageAdjust? Adjust = null);
