using System;
using System.IO;
using TitanPaint.Core.Hardware;

namespace TitanPaint.Core.Codecs;

/// <summary>
/// OCP Art Studio's '.PAL' palette.
/// </summary>
public static class OcpPalette
{
    public const int Size = 239;


    private const int Steps = 12;
    private const int PenCount = 17;
    private const int LoadAddress = 34825;

    public static byte[] Write(Palette palette, ScreenMode mode, bool withAmsdosHeader,
                               string cpcName = "SCREEN")
    {
        if (palette.Machine != MachineKind.Classic)
            throw new System.NotSupportedException("OCP Art Studio palettes only hold classic CPC colours.");

        // Byte 0 holds the mode and each pen takes twelve bytes from offset 3, so 3 + 17 × 12 =
        // 207 bytes are filled and the remaining bytes up to 239 stay zero.
        var brut = new byte[Size];
        brut[0] = (byte)mode;

        // Pen 16 is the border, and all twelve bytes of a pen repeat its single colour.
        for (var pen = 0; pen < PenCount; pen++)
            for (var step = 0; step < Steps; step++)
                brut[3 + pen * Steps + step] = palette[pen].GateArrayValue;

        if (!withAmsdosHeader) return brut;

        var header = new AmsdosHeader(cpcName, "PAL", AmsdosFileType.Binary, LoadAddress, Size,
                                      LoadAddress).ToBytes();
        return [.. header, .. brut];
    }

    public static (ScreenMode mode, Palette palette) Read(ReadOnlySpan<byte> file)
    {
        // Only the first byte of each pen is read, so the other eleven bytes can hold anything.
        var data = AmsdosHeader.TryParse(file) is not null ? file[128..] : file;
        if (data.Length < Size) throw new InvalidDataException("An OCP palette is 239 bytes long.");
        // Only modes 0, 1 and 2 exist, so any larger byte cannot be a valid palette.
        if (data[0] > 2) throw new InvalidDataException($"Unknown screen mode {data[0]}.");

        var palette = new Palette(MachineKind.Classic);
        for (var pen = 0; pen < PenCount; pen++)
            palette[pen] = HardwareColor.FromGateArrayValue(data[3 + pen * Steps]);
        return ((ScreenMode)data[0], palette);
    }
}
