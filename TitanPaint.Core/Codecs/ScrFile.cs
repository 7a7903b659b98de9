/*
 * Writes an image as a raw screen dump, with or without an AMSDOS header, and reads a dump back
 * whether or not it has one.
 */
using System;
using TitanPaint.Core.Hardware;
using TitanPaint.Core.Imaging;

namespace TitanPaint.Core.Codecs;

/// <summary>
/// The '.SCR' screen dump.
/// </summary>
public static class ScrFile
{
    public static byte[] Write(IndexedImage image, ScreenFormat format, bool withAmsdosHeader,
                               string cpcName = "SCREEN")
    {
        var dump = ScreenCodec.Encode(image, format);
        if (!withAmsdosHeader) return dump;

        // The header loads the dump at the format's memory base, with entry address 0.
        var header = new AmsdosHeader(cpcName, "SCR", AmsdosFileType.Binary, format.MemoryBase,
                                      dump.Length, 0).ToBytes();
        return [.. header, .. dump];
    }

    /// <summary>Reads the 16384/32768 bytes, with or without an AMSDOS header.</summary>
    public static IndexedImage Read(ReadOnlySpan<byte> file, ScreenFormat format)
    {
        // When a header parses, its Size bytes are skipped before decoding.
        var payload = AmsdosHeader.TryParse(file) is not null ? file[AmsdosHeader.Size..] : file;
        return ScreenCodec.Decode(payload, format);
    }
}
