using System.Collections.Generic;
using TitanPaint.Core.Hardware;

namespace TitanPaint.Core.Codecs;

/// <summary>
/// The CPC Plus ASIC palette, and the machine code that displays a screen with it.
/// </summary>
public static class PlusPalette
{
    public const int PenAddress = 0x6400;
    public const int BorderAddress = 0x6420;

    public static IReadOnlyList<byte> UnlockSequence { get; } =
        [0xFF, 0x00, 0xFF, 0x77, 0xB3, 0x51, 0xA8, 0xD4, 0x62, 0x39, 0x9C, 0x46, 0x2B,
         0x15, 0x8A, 0xCD, 0xEE];

    /// <summary>Writes the pens and the border to the ASIC.</summary>
    internal static void Emit(Z80Assembler z, Palette palette, int inkCount)
    {
        if (palette.Machine != MachineKind.Plus)
            throw new System.ArgumentException("A CPC Plus palette is needed.", nameof(palette));

        // Wake the ASIC up.
        z.Emit(0x01, 0x00, 0xBC);
        // Each byte is written to port &BC00, and only this exact sequence unlocks the ASIC.
        foreach (var value in UnlockSequence) z.Emit(0x3E, value, 0xED, 0x79);

        // Unlock it.
        z.Emit(0x01, 0xB8, 0x7F, 0xED, 0x49);

        // HL points at the pen registers at &6400, two bytes per pen; the border follows at &6420.
        z.Emit(0x21, PenAddress & 0xFF, PenAddress >> 8);
        for (var ink = 0; ink < inkCount; ink++) Word(z, palette[ink].AsicWord);
        z.Emit(0x21, BorderAddress & 0xFF, BorderAddress >> 8);
        Word(z, palette.Border.AsicWord);

        // Lock it again.
        z.Emit(0x01, 0xA0, 0x7F, 0xED, 0x49);
    }

    private static void Word(Z80Assembler z, ushort word)
    {
        // Low byte, then high byte.
        z.Emit(0x36, word & 0xFF, 0x23, 0x36, word >> 8, 0x23);
    }

    /// <summary>Reads the keyboard matrix directly: 'pressed' waits until a key goes
    /// down, 'released' until every key is up.</summary>
    internal static void EmitKeyWait(Z80Assembler z)
    {
        z.Label("anykey");                 // Returns nz while a key is down.
        z.Emit(0x01, 0x0E, 0xF4, 0xED, 0x49); // PSG register 14 onto port A.
        z.Emit(0x01, 0xC0, 0xF6, 0xED, 0x49); // PSG: select the register.
        z.Emit(0x0E, 0x00);                // PSG: inactive.
        z.Emit(0xED, 0x49);
        z.Emit(0x01, 0x92, 0xF7, 0xED, 0x49); // 8255 control: port A as an input.
        // E counts from &40 up to &49, one value for each row, and each value also selects that
        // row on PPI port C.
        z.Emit(0x1E, 0x40);                // Ten rows.
        // A pressed key reads as 0, so ANDing all rows together leaves a zero bit for any key that
        // is down.
        z.Emit(0x16, 0xFF);                // The rows, ANDed together.
        z.Label("row");
        z.Emit(0x06, 0xF6, 0xED, 0x59);    // Select the row.
        z.Emit(0x06, 0xF4, 0xED, 0x78);    // Read the port.
        z.Emit(0xA2, 0x57);                // Merge the row in.
        z.Emit(0x1C, 0x7B, 0xFE, 0x4A);    // Next row, up to row 9.
        z.Jr("row", sense: 0x20);
        z.Emit(0x01, 0x82, 0xF7, 0xED, 0x49); // 8255 control: port A back to an output.
        z.Emit(0x01, 0x00, 0xF6, 0xED, 0x49); // PSG register select: inactive.
        // The complement is nonzero exactly when some key is down, and "or a" sets the flags from
        // it.
        z.Emit(0x7A, 0x2F,                 // ld a,d ; cpl
               0xB7,                       // or a
               0xC9);

        z.Label("pressed");                // Waits for the press.
        z.Call("anykey");
        z.Jr("pressed", sense: 0x28);      // jr z
        z.Emit(0xC9);

        z.Label("released");               // Waits for the release.
        z.Call("anykey");
        z.Jr("released", sense: 0x20);     // jr nz
        z.Emit(0xC9);
    }

    /// <summary>Waits for a stroke, not merely for a state, so that a key held from
    /// running the command cannot end the second wait straight away.</summary>
    internal static void EmitKeyStroke(Z80Assembler z)
    {
        // Waiting for the release first means a key still held from typing CALL cannot count as
        // the stroke.
        z.Call("released");
        z.Call("pressed");
        z.Call("released");
    }
}
