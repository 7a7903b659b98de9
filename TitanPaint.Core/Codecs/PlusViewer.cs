using System;
using TitanPaint.Core.Hardware;

namespace TitanPaint.Core.Codecs;

/// <summary>
/// The machine code that displays a standard screen with a CPC Plus palette.
/// </summary>
public static class PlusViewer
{
    public const int CodeAddress = 0x9800;
    public const int Himem = 0x97FF;

    /// <summary>Sets the palette, waits for a key stroke and returns. Standard screens only.</summary>
    public static byte[] Code(ScreenFormat format, Palette palette)
    {
        // The overscan screen layout is handled by OverscanViewer.
        if (format.Layout != ScreenLayout.Standard)
            throw new ArgumentException("The routine shows a standard screen.", nameof(format));

        var z = new Z80Assembler(CodeAddress);

        z.Emit(0xF3);                                        // di
        PlusPalette.Emit(z, palette, format.InkCount);
        PlusPalette.EmitKeyStroke(z);
        // Interrupts stay disabled while the palette is written and the keyboard is scanned
        // directly.
        z.Emit(0xFB, 0xC9);                                  // ei ; ret
        // The key routines come after ret, so execution never runs into them; they are reached
        // only by call.
        PlusPalette.EmitKeyWait(z);

        return z.ToBytes();
    }

    /// <summary>A file you can type: put the screen in memory first, then
    /// <c>LOAD "VIEWERPL.BIN"</c>, <c>CALL &amp;9800</c>, then press any key.</summary>
    public static byte[] File(string name, ScreenFormat format, Palette palette)
    {
        var code = Code(format, palette);
        var header = new AmsdosHeader(name, "BIN", AmsdosFileType.Binary, CodeAddress, code.Length,
                                      CodeAddress).ToBytes();
        return [.. header, .. code];
    }
}
