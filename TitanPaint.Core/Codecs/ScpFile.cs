using System;
using System.Collections.Generic;
using TitanPaint.Core.Hardware;
using TitanPaint.Core.Imaging;
using TitanPaint.Core.Projects;

namespace TitanPaint.Core.Codecs;

/// <summary>
/// A machine code file that draws a screen when called.
/// </summary>
/// <param name="Address">Where it loads, and so what <c>CALL</c> takes.</param>
/// <param name="CompressedSize">For telling whether a screen fits.</param>
public sealed record ScpResult(byte[] File, int Address, int CompressedSize)
{
    public string BasicLine(string cpcName) =>
        $"MEMORY &{Address - 1:X4}:LOAD\"{cpcName}.SCP\":CALL &{Address:X4}";
}

/// <summary>
/// The .SCP draw command: mode, palette, border, decompress, back to BASIC.
/// Sets ink N = palette entry N and border = last entry.
/// </summary>
public static class ScpFile
{
    /// <summary>The address the routine ends at.</summary>
    public const int Top = 0xA67C;

    // Tokens: below 128, a literal of 1..128 bytes; above, a copy of 3..129 earlier bytes.
    private const int MaxLiteral = 128;
    private const int MinMatch = 3;
    private const int MaxMatch = 129;
    private const byte End = 0xFF;

    private const int ScrSetMode = 0xBC0E;
    private const int ScrSetInk = 0xBC32;
    private const int ScrSetBorder = 0xBC38;
    private const int UpperRomDisable = 0xB903;
    private const int RomRestore = 0xB90C;

    public static string? Unsupported(Project project)
    {
        if (project.Format.IsSprites) return "Sprites.ScreensOnly";
        return project.Format.Layout == ScreenLayout.Standard ? null : "Scp.StandardOnly";
    }

    public static bool WaitsForKey(Palette palette) => palette.Machine == MachineKind.Plus;

    public static ScpResult Write(IndexedImage image, ScreenFormat format, Palette palette,
                                  string cpcName = "SCREEN")
    {
        if (format.Layout != ScreenLayout.Standard)
            throw new ArgumentException("A .SCP file holds a standard screen.", nameof(format));

        // The dump is 16 KB and is decompressed to &C000.
        var packed = Compress(ScreenCodec.Encode(image, format));

        // The size does not depend on the origin: assemble once to learn it, then
        // again so that the routine ends at the top.
        var code = Assemble(0, format, palette, packed);
        // Every jump is relative and every label lies inside the routine, so its length does not
        // change with the origin.
        var origin = Top - code.Length;
        code = Assemble(origin, format, palette, packed);

        var header = new AmsdosHeader(cpcName, "SCP", AmsdosFileType.Binary, origin, code.Length,
                                      origin).ToBytes();
        return new ScpResult([.. header, .. code], origin, packed.Length);
    }

    private static byte[] Assemble(int origin, ScreenFormat format, Palette palette, byte[] packed)
    {
        var z = new Z80Assembler(origin);

        // The mode first.
        z.Emit(0x3E, (int)format.Mode);
        z.Call(ScrSetMode);

        // Pen N gets palette entry N: ink numbers in BASIC are pens, not colours.
        z.LdHl("palette");
        z.Emit(0xAF);
        z.Label("ink");
        z.Emit(0xF5, 0x46, 0x48, 0x23, 0xE5);      // push af ; ld b,(hl) ; ld c,b ; inc hl ; push hl
        z.Call(ScrSetInk);
        // The loop restores HL and the pen, increments the pen, and stops once the pen equals
        // InkCount.
        z.Emit(0xE1, 0xF1, 0x3C, 0xFE, format.InkCount);
        z.Jr("ink", sense: 0x20);                  // jr nz
        z.Emit(0x46, 0x48);                        // ld b,(hl) ; ld c,b
        z.Call(ScrSetBorder);

        // The data is read from below &C000 while its bytes are written to &C000, and with the
        // upper ROM enabled it would be mapped over that area.
        z.Call(UpperRomDisable);

        // The previous ROM state comes back in A from the disable call and is pushed here to be
        // popped before the restore.
        z.Emit(0xF5);                              // Keeps the previous ROM state.
        z.LdHl("data");
        z.Emit(0x11, 0x00, 0xC0);                  // The bytes it goes to.

        z.Label("next");
        z.Emit(0x7E, 0x23, 0xFE, End);             // ld a,(hl) ; inc hl ; cp &FF
        z.Jr("done", sense: 0x28);                 // jr z
        z.Emit(0xFE, MaxLiteral);
        z.Jr("copy", sense: 0x30);                 // jr nc
        // The token is the length minus one, so adding one to BC copies 1..128 bytes.
        z.Emit(0x4F, 0x06, 0x00, 0x03, 0xED, 0xB0); // ld c,a ; ld b,0 ; inc bc ; ldir

        z.Jr("next");

        z.Label("copy");
        // The token's low 7 bits plus 3 give a copy length of 3..130.
        z.Emit(0xE6, 0x7F, 0xC6, MinMatch);
        z.Emit(0x4F, 0x06, 0x00);
        z.Emit(0x7E, 0x23, 0xE5);                  // ld a,(hl) ; inc hl ; push hl
        z.Emit(0x66, 0x6F);                        // ld h,(hl) ; ld l,a
        // DE minus the offset gives the source address; the byte-by-byte ldir allows an
        // overlapping copy to repeat a short run.
        z.Emit(0xD5, 0xEB, 0xB7, 0xED, 0x52, 0xD1);
        z.Emit(0xED, 0xB0, 0xE1, 0x23);

        z.Jr("next");

        z.Label("done");
        z.Emit(0xF1);

        z.Call(RomRestore);

        // A CPC Plus palette goes to the ASIC, and the screen is held until a key stroke.
        var plus = palette.Machine == MachineKind.Plus;
        if (plus)
        {
            z.Emit(0xF3);                          // di
            z.Call("asic");
            PlusPalette.EmitKeyStroke(z);
            z.Emit(0xFB);
        }
        z.Emit(0xC9);                              // ret

        if (plus) PlusPalette.EmitKeyWait(z);

        z.Label("palette");
        for (var ink = 0; ink < format.InkCount; ink++)
            z.Emit(palette[ink].NearestClassic().FirmwareNumber);
        z.Emit(palette.Border.NearestClassic().FirmwareNumber);

        z.Label("data");
        z.Emit(packed);

        if (plus)
        {
            z.Label("asic");
            PlusPalette.Emit(z, palette, format.InkCount);
            z.Emit(0xC9);
        }
        return z.ToBytes();
    }

    /// <summary>Finds the shortest parsing into literals and copies of the longest
    /// earlier match at each position.</summary>
    public static byte[] Compress(ReadOnlySpan<byte> data)
    {
        var length = data.Length;
        var (longMatch, longOffset) = LongestMatches(data);

        // dp[i] = fewest output bytes for the first i bytes; step[i] = how many bytes the
        // last token of such a parsing holds; run[i] = whether it is a copy.
        var dp = new int[length + 1];
        var step = new int[length + 1];
        var run = new bool[length + 1];
        var backOffset = new int[length + 1];
        // int.MaxValue marks a position that cannot be reached yet; position 0 costs nothing.
        Array.Fill(dp, int.MaxValue);
        dp[0] = 0;

        for (var pos = 0; pos < length; pos++)
        {
            if (dp[pos] == int.MaxValue) continue;

            // A literal of n bytes costs n + 1 bytes, and a copy costs 3.
            for (var lit = 1; lit <= MaxLiteral && pos + lit <= length; lit++)
                if (dp[pos] + 1 + lit < dp[pos + lit])
                {
                    dp[pos + lit] = dp[pos] + 1 + lit;
                    step[pos + lit] = lit;
                    run[pos + lit] = false;
                }
            // Every length from 3 up to the longest match is tried, because a shorter copy can end
            // where a cheaper next token starts.
            for (var n = MinMatch; n <= longMatch[pos]; n++)
                if (dp[pos] + 3 < dp[pos + n])
                {
                    dp[pos + n] = dp[pos] + 3;
                    step[pos + n] = n;
                    run[pos + n] = true;
                    // Any prefix of the longest match also lies at the same offset.
                    backOffset[pos + n] = longOffset[pos];
                }
        }

        var pieces = new List<(int Start, int Length, bool Run, int Offset)>();
        // The parse is rebuilt from the end. Every position is reachable by literals, so step[pos]
        // is never 0.
        for (var pos = length; pos > 0; pos -= step[pos])
            pieces.Add((pos - step[pos], step[pos], run[pos], backOffset[pos]));
        pieces.Reverse();

        var output = new List<byte>(dp[length] + 1);
        foreach (var (start, pieceLength, isRun, offset) in pieces)
        {
            if (isRun)
            {
                // The copy length is stored minus 3, with the top bit set to mark a copy.
                output.Add((byte)(MaxLiteral | (pieceLength - MinMatch)));
                output.Add((byte)offset);
                output.Add((byte)(offset >> 8));
            }
            else
            {
                output.Add((byte)(pieceLength - 1));
                output.AddRange(data.Slice(start, pieceLength).ToArray());
            }
        }
        output.Add(End);
        return [.. output];
    }

    // For each position, the longest earlier match of length >= 3 among the last 4096
    // positions that began with a three-byte sequence of the same hash.
    private static (int[] Length, int[] Offset) LongestMatches(ReadOnlySpan<byte> data)
    {
        var length = data.Length;
        var bestLength = new int[length];
        var bestOffset = new int[length];

        const int Buckets = 1 << 16;
        const int Unseen = -1;
        var head = new int[Buckets];
        var next = new int[length];
        Array.Fill(head, Unseen);

        for (var pos = 0; pos + MinMatch <= length; pos++)
        {
            // The hash is only used to find candidates; each candidate is then compared byte by
            // byte.
            var key = ((data[pos] << 8) ^ (data[pos + 1] << 4) ^ data[pos + 2]) & (Buckets - 1);
            var best = 0;
            var bestAt = 0;
            var candidate = head[key];
            // At most 4096 candidates are tried per position, which bounds the cost on long runs
            // of equal bytes.
            for (var tried = 0; candidate >= 0 && tried < 4096; tried++)
            {
                var expected = Math.Min(MaxMatch, length - pos);
                var matched = 0;
                while (matched < expected && data[candidate + matched] == data[pos + matched]) matched++;
                if (matched > best)
                {
                    best = matched;
                    bestAt = pos - candidate;
                    if (matched == expected) break;
                }
                candidate = next[candidate];
            }
            if (best >= MinMatch)
            {
                bestLength[pos] = best;
                bestOffset[pos] = bestAt;
            }
            // Each position is added to the chain only after its own search, so it never matches
            // itself.
            next[pos] = head[key];
            head[key] = pos;
        }
        return (bestLength, bestOffset);
    }

    /// <summary>The routine's decompression, for tests.</summary>
    public static byte[] Decompress(ReadOnlySpan<byte> packed, int size = 0x4000)
    {
        var output = new byte[size];
        var read = 0;
        var written = 0;
        while (true)
        {
            var token = packed[read++];
            if (token == End) return output;
            if (token < MaxLiteral)
            {
                var length = token + 1;
                packed.Slice(read, length).CopyTo(output.AsSpan(written));
                read += length;
                written += length;
            }
            else
            {
                var length = (token & 0x7F) + MinMatch;
                var offset = packed[read] | (packed[read + 1] << 8);
                read += 2;
                for (var i = 0; i < length; i++)
                {
                    // This copies one byte at a time so that overlapping copies behave the same as
                    // ldir does.
                    output[written] = output[written - offset];
                    written++;
                }
            }
        }
    }
}
