/*
 * Converts between one screen byte and the ink indices of the pixels it holds, in modes 0, 1 and
 * 2. Pack and Unpack use the same bit positions, so unpacking a packed byte gives back the inks
 * with only their low 4, 2 or 1 bits kept.
 */
using System;
using TitanPaint.Core.Hardware;

namespace TitanPaint.Core.Codecs;

/// <summary>
/// How pixels map to bytes. Bitplanes do not exist on the CPC.
/// </summary>
public static class PixelPacking
{
    /// <summary>Packs one byte worth of ink indices (<c>inks[0]</c> is the leftmost
    /// pixel) into memory format.</summary>
    public static byte Pack(ScreenMode mode, ReadOnlySpan<byte> inks)
    {
        // The span must be as long as PixelsPerByte says for the mode, since the loops below read
        // 2, 4 or 8 entries.
        if (inks.Length != ScreenModeInfo.PixelsPerByte(mode))
            throw new ArgumentException("Wrong pixel count for this mode.", nameof(inks));

        var value = 0;
        switch (mode)
        {
            case ScreenMode.Mode0:
                // Pixel 0 takes the odd bits and pixel 1 the even ones: inks 5 and 0 pack to &A0.
                for (var pixel = 0; pixel < 2; pixel++)
                    value |= Mode0Pixel(inks[pixel]) << (1 - pixel);
                break;

            case ScreenMode.Mode1:
                // Each ink's bit 0 goes to bit 7 minus the pixel and its bit 1 to bit 3 minus the
                // pixel, so inks 1, 2, 3, 0 pack to &A6.
                for (var pixel = 0; pixel < 4; pixel++)
                    value |= ((inks[pixel] & 1) << (7 - pixel)) | ((inks[pixel] >> 1 & 1) << (3 - pixel));
                break;

            case ScreenMode.Mode2:
                for (var pixel = 0; pixel < 8; pixel++)
                    value |= (inks[pixel] & 1) << (7 - pixel);
                break;

            default: throw new ArgumentOutOfRangeException(nameof(mode));
        }
        return (byte)value;
    }

    public static void Unpack(ScreenMode mode, byte value, Span<byte> inks)
    {
        if (inks.Length != ScreenModeInfo.PixelsPerByte(mode))
            throw new ArgumentException("Wrong pixel count for this mode.", nameof(inks));

        switch (mode)
        {
            case ScreenMode.Mode0:
                inks[0] = Mode0Ink(value >> 1);
                inks[1] = Mode0Ink(value);
                break;

            case ScreenMode.Mode1:
                for (var pixel = 0; pixel < 4; pixel++)
                    inks[pixel] = (byte)((value >> (7 - pixel) & 1) | ((value >> (3 - pixel) & 1) << 1));
                break;

            case ScreenMode.Mode2:
                for (var pixel = 0; pixel < 8; pixel++)
                    inks[pixel] = (byte)(value >> (7 - pixel) & 1);
                break;

            default: throw new ArgumentOutOfRangeException(nameof(mode));
        }
    }

    /// <summary>
    /// Scatters ink bits 0, 1, 2, 3 to byte bits 6, 2, 4, 0; Pack's shift by 1 moves pixel 0 to
    /// bits 7, 3, 5, 1.
    /// </summary>
    private static int Mode0Pixel(int ink) =>
        (ink & 1) << 6 | (ink >> 1 & 1) << 2 | (ink >> 2 & 1) << 4 | (ink >> 3 & 1);

    private static byte Mode0Ink(int bits) =>
        (byte)(bits >> 6 & 1 | (bits >> 2 & 1) << 1 | (bits >> 4 & 1) << 2 | (bits & 1) << 3);
}
