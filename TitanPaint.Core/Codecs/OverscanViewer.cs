using System;
using System.Collections.Generic;
using TitanPaint.Core.Hardware;

namespace TitanPaint.Core.Codecs;

/// <summary>
/// The machine code that displays an overscan screen.
/// </summary>
public static class OverscanViewer
{
    public const int CodeAddress = 0x9800;


    public const int LoadAddress = 0x1800;
    public const int Himem = 0x17FF;
    public const int SaveAddress = 0x9E00;
    public const int SaveSize = 2048;

    public static IReadOnlyList<(int Register, int Value)> OverscanCrtc(ScreenFormat format) =>
    [
        (1, format.CharsPerLine),
        (2, 50),
        (6, format.CharRows),
        (7, 35),
        (12, format.StartAddress >> 8),
        (13, format.StartAddress &  0xFF),
    ];

    public static IReadOnlyList<(int Register, int Value)> StandardCrtc { get; } =
    [
        (1, 40), (2, 46), (6, 25), (7, 30), (12, 0x30), (13, 0x00),
    ];

    /// <summary>The machine code. Load it at <see cref="CodeAddress"/> after taking
    /// <see cref="Himem"/> below it.</summary>
    public static byte[] Code(ScreenFormat format, Palette? plus = null)
    {
        // The code copies 32 KB from LoadAddress to &0000, so no other base or size can work.
        if (format.Layout != ScreenLayout.Overscan || format.MemoryBase != 0 || format.MemorySize != 0x8000)
            throw new ArgumentException("The routine shows a 32 KB overscan screen at &0000.", nameof(format));

        var mode = (int)format.Mode;
        var z = new Z80Assembler(CodeAddress);

        z.Emit(0xF3);                                        // di
        if (plus is not null) PlusPalette.Emit(z, plus, format.InkCount);

        // This writes 0 to port &FA7E before the gate array is set.
        z.Emit(0x01, 0x7E, 0xFA,
               0xAF, 0xED, 0x79);
        z.Emit(0x01, 0x8C | mode, 0x7F, 0xED, 0x49);         // Gate array mode, no ROM.

        // The first 2 KB at &0000 are saved at SaveAddress before the screen covers them, and are
        // restored afterwards.
        z.Ldir(0x0000, SaveAddress, SaveSize);
        z.Ldir(LoadAddress, 0x0000, 0x8000);

        // The overscan registers are set only after the screen data is in place.
        z.LdHl("overscan");
        z.Call("crtc");

        PlusPalette.EmitKeyStroke(z);

        z.LdHl("standard");
        z.Call("crtc");

        z.Ldir(SaveAddress, 0x0000, SaveSize);

        z.Emit(0x01, 0x84 | mode, 0x7F, 0xED, 0x49);         // Gate array mode + ROMs.
        z.Emit(0xFB, 0xC9);                                  // ei ; ret

        // 6845 setup: a list of reg, value ending in &FF.
        z.Label("crtc");
        z.Emit(0x7E, 0xFE, 0xFF, 0xC8);                      // ld a,(hl) ; cp &FF ; ret z
        z.Emit(0x01, 0x00, 0xBC, 0xED, 0x79);                // Register select.
        z.Emit(0x23, 0x7E, 0x04, 0xED, 0x79, 0x23);          // hl++ ; ld a,(hl) ; write.
        z.Jr("crtc");

        PlusPalette.EmitKeyWait(z);

        // '&FF' ends a list, so it cannot be the first value of a register.
        z.Label("overscan");
        // Each entry is emitted as a register byte followed by its value, so a value of &FF would
        // end the list early.
        foreach (var (reg, value) in OverscanCrtc(format)) { z.Emit(reg, value); }
        z.Emit(0xFF);
        z.Label("standard");
        foreach (var (reg, value) in StandardCrtc) { z.Emit(reg, value); }
        z.Emit(0xFF);

        var code = z.ToBytes();
        // The code starts at &9800 and the save area at &9E00, which leaves the routine 1536
        // bytes.
        if (CodeAddress + code.Length > SaveAddress)
            throw new InvalidOperationException("The routine overlaps its save area.");
        return code;
    }

    /// <summary>A file you can type: <c>LOAD "VIEWOVR.BIN"</c>,
    /// <c>CALL &amp;9800</c>, then press any key.</summary>
    public static byte[] File(string name, ScreenFormat format, Palette? plus = null)
    {
        var code = Code(format, plus);
        var header = new AmsdosHeader(name, "BIN", AmsdosFileType.Binary, CodeAddress, code.Length,
                                      CodeAddress).ToBytes();
        return [.. header, .. code];
    }
}
