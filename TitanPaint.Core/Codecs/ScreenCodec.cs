/*
 * Turns an indexed image into the bytes of screen memory and back. For each pixel row and byte
 * column it packs or unpacks one byte with PixelPacking, at the offset the format gives for that
 * position's address. Encode needs the image to match the format exactly, and Decode builds an
 * image of the format's size and ink count.
 */
using System;
using TitanPaint.Core.Hardware;
using TitanPaint.Core.Imaging;

namespace TitanPaint.Core.Codecs;

/// <summary>
/// Screen dumps: the screen memory in the layout of its format.
/// </summary>
public static class ScreenCodec
{
    public static byte[] Encode(IndexedImage image, ScreenFormat format)
    {
        CheckSize(image, format);

        // Any byte that no pixel maps to stays zero.
        var buffer = new byte[format.MemorySize];
        var inks = ScreenModeInfo.PixelsPerByte(format.Mode);
        Span<byte> column = stackalloc byte[inks];

        for (var row = 0; row < format.Height; row++)
            for (var byteColumn = 0; byteColumn < format.BytesPerLine; byteColumn++)
            {
                // Byte column c covers image x from c times pixels per byte, so in mode 1 column 3
                // holds x 12 to 15.
                for (var i = 0; i < inks; i++)
                    column[i] = image[byteColumn * inks + i, row];

                buffer[format.DumpOffset(format.Address(byteColumn, row))] =
                    PixelPacking.Pack(format.Mode, column);
            }
        return buffer;
    }

    public static IndexedImage Decode(ReadOnlySpan<byte> dump, ScreenFormat format)
    {
        // A shorter dump is refused, but extra bytes past MemorySize are not checked here.
        if (dump.Length < format.MemorySize)
            throw new ArgumentException($"A {format.Layout} screen needs {format.MemorySize} bytes.",
                                        nameof(dump));

        var image = new IndexedImage(format.Width, format.Height, format.InkCount);
        var inks = ScreenModeInfo.PixelsPerByte(format.Mode);
        Span<byte> column = stackalloc byte[inks];

        for (var row = 0; row < format.Height; row++)
            for (var byteColumn = 0; byteColumn < format.BytesPerLine; byteColumn++)
            {
                PixelPacking.Unpack(format.Mode,
                                    dump[format.DumpOffset(format.Address(byteColumn, row))],
                                    column);
                for (var i = 0; i < inks; i++)
                    image[byteColumn * inks + i, row] = column[i];
            }
        return image;
    }

    private static void CheckSize(IndexedImage image, ScreenFormat format)
    {
        // The ink count must match too, so an image of the right size but for another mode is
        // refused.
        if (image.Width != format.Width || image.Height != format.Height || image.InkCount != format.InkCount)
        {
            throw new ArgumentException(
                $"The image is {image.Width}x{image.Height}/{image.InkCount} inks, " +
                $"the screen is {format.Width}x{format.Height}/{format.InkCount} inks.",
                nameof(image));
        }
    }
}
