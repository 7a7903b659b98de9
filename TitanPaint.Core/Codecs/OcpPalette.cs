using System;
using System.IO;
using System.Linq;
using TitanPaint.Core.Hardware;
namespace TitanPaint.Core.Codecs;
/// <summary>
/// The OCP Art Studio palette file.
/// </summary>
/// <remarks>
/// 239 bytes: the screen mode, then from offset 3 17 pens of 12 entries each, all
/// written as the pen's colour. Gate array values, optionally behind an AMSDOS
/// header, which reading skips when the file begins with one.
/// </remarks>
public static class OcpPalette
{
    /// <summary>
    /// The pens fill offsets 3 to 206. Bytes 1 and 2, and those after 206, stay 0.
    /// </summary>
    public const int Size = 239;
    private const int Steps = 12;
    private const int PenCount = 17;
    private const int LoadAddress = 0x8809;
    public static byte[] Write(Palette palette, ScreenMode mode, bool withAmsdosHeader, string cpcName = "SCREEN")
    {
        if (palette.Machine != MachineKind.Classic) throw new NotSupportedException("OCP Art Studio palettes only hold classic CPC colours.");
        var file = new byte[Size];
        file[0] = (byte)mode;
        for (int i = 0; i < PenCount; i++)
            for (int step = 0; step < Steps; step++)
                file[3 + i * Steps + step] = palette[i].GateArrayValue;
        if (!withAmsdosHeader) return file;
        var header = new AmsdosHeader(cpcName, "PAL", AmsdosFileType.Binary, LoadAddress, Size, LoadAddress).ToBytes();
        return header.Concat(file).ToArray();
    }
    public static (ScreenMode Mode, Palette Palette) Read(ReadOnlySpan<byte> file)
    {
        // The 128-byte AMSDOS header is skipped when one is found.
        var body = AmsdosHeader.TryParse(file) != null ? file[AmsdosHeader.Size..] : file;
        if (body.Length < Size) throw new InvalidDataException("An OCP palette is 239 bytes long.");
        // Only modes 0 to 2 are accepted.
        if (body[0] > 2) throw new InvalidDataException($"Unknown screen mode {body[0]}.");
        var palette = new Palette(MachineKind.Classic);
        for (int i = 0; i < PenCount; i++)
            palette[i] = HardwareColor.FromGateArrayValue(body[3 + i * Steps]);
        return ((ScreenMode)body[0], palette);
    }
}
