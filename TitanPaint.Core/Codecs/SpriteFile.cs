using System.Buffers.Binary;
using TitanPaint.Core.Hardware;
using TitanPaint.Core.Imaging;

namespace TitanPaint.Core.Codecs;

/// <summary>Sprite-sheet export: the atlas as 16×16 hardware sprites (256 bytes each), plus
/// the Plus palette. With the AMSDOS header, SPRITES loads at $4000 and its palette at $6422.</summary>
public static class SpriteFile
{
    /// <summary>Bytes per hardware sprite: 16*16 pixels, one byte each.</summary>
    public const int BytesPerSprite = 256;

    public const int SpriteAddress = 0x4000;
    public const int PaletteAddress = 0x6422;

    /// <summary>How many sprites the atlas holds — up to its last used cell.</summary>
    public static int Count(IndexedImage image, ScreenFormat format)
    {
        // -1 means no cell used, so an empty atlas gives a count of 0 and the sheet exports no
        // sprites.
        var used = -1;
        for (var y = 0; y < image.Height; y++)
        for (var x = 0; x < image.Width; x++)
            if (image[x, y] != 0)
                used = Math.Max(used, format.SpriteIndex(x, y));
        // The count runs up to the highest used cell, so blank cells before it are still exported
        // as zero sprites.
        return used + 1;
    }

    /// <summary>One sprite cell as 16 lines of 16 bytes, an ink each.</summary>
    public static byte[] Sprite(IndexedImage image, ScreenFormat format, int index)
    {
        var bytes = new byte[BytesPerSprite];
        // Cells are numbered row by row: with 8 columns, index 10 starts at x 32, y 16.
        var x0 = index % format.SpriteColumns * ScreenFormat.SpriteSize;
        var y0 = index / format.SpriteColumns * ScreenFormat.SpriteSize;
        for (var y = 0; y < ScreenFormat.SpriteSize; y++)
        for (var x = 0; x < ScreenFormat.SpriteSize; x++)
            if (image.Contains(x0 + x, y0 + y))
                bytes[y * ScreenFormat.SpriteSize + x] = (byte)(image[x0 + x, y0 + y] & 0x0F);
        return bytes;
    }

    /// <summary>The Plus palette: inks 1..15 as little-endian GA words — 30 bytes.</summary>
    public static byte[] PaletteBytes(Palette palette)
    {
        // Only Plus colors carry an ASIC word, so a classic palette is rejected here.
        if (palette.Machine != MachineKind.Plus)
            throw new ArgumentException("Hardware sprites need a CPC Plus palette.", nameof(palette));
        var bytes = new byte[30];
        // Ink 0 is skipped because it is transparent in a sprite; 15 inks of 2 bytes give 30
        // bytes.
        for (var ink = 1; ink < Palette.InkSlots; ink++)
        {
            var word = palette[ink].AsicWord;
            bytes[2 * (ink - 1)] = (byte)word;
            bytes[2 * (ink - 1) + 1] = (byte)(word >> 8);
        }
        return bytes;
    }

    /// <summary>Export the sheet: count 16×16 sprites and the Plus palette, each with
    /// or without its AMSDOS header.</summary>
    public static SpriteExportResult Write(IndexedImage image, ScreenFormat format, Palette palette,
        bool withAmsdosHeader, string cpcName = "SPRITES")
    {
        if (!format.IsSprites)
            throw new ArgumentException("A hardware sprites sheet is needed.", nameof(format));
        var count = Count(image, format);
        var sprites = new byte[count * BytesPerSprite];
        for (var index = 0; index < count; index++)
            Sprite(image, format, index).CopyTo(sprites, index * BytesPerSprite);
        var paletteBytes = PaletteBytes(palette);
        if (!withAmsdosHeader)
            return new SpriteExportResult(sprites, paletteBytes, count);
        // The AMSDOS header holds a 16-bit length, so 256 or more sprites (65536 bytes) cannot
        // fit.
        if (sprites.Length > ushort.MaxValue)
            throw new ArgumentException(
                $"{count} sprites ({sprites.Length / 1024} KB) do not fit in one AMSDOS file " +
                "(64 KB at most): export them without header.");
        // Each file gets its own AMSDOS header.
        return new SpriteExportResult(
            [.. new AmsdosHeader(cpcName, "SPR", AmsdosFileType.Binary, SpriteAddress, sprites.Length, 0)
                .ToBytes(), .. sprites],
            [.. new AmsdosHeader(cpcName, "SPL", AmsdosFileType.Binary, PaletteAddress, paletteBytes.Length, 0)
                .ToBytes(), .. paletteBytes],
            count);
    }
}

/// <summary>What sprites export wrote: the sprite (and its palette) images plus the atlas size.</summary>
public sealed record SpriteExportResult(byte[] Sprites, byte[] Palette, int Count);
