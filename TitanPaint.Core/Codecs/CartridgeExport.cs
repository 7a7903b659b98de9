using System.Buffers.Binary;
using System.Text;
using TitanPaint.Core.Hardware;
using TitanPaint.Core.Projects;
namespace TitanPaint.Core.Codecs;

/// <summary>The result of writing a .CPR cartridge image.</summary>
/// <param name="Cpr">The finished image, ready to save as a .CPR file.</param>
/// <param name="Banks">How many 16 KB banks it uses — the GX4000 has 32.</param>
/// <param name="Pages">The project page behind each screen, in the order they appear.</param>
public sealed record CartridgeResult(
    byte[] Cpr,
    int Banks,
    IReadOnlyList<int> Pages);

/// <summary>Writes a project out as a GX4000 cartridge image (a .CPR file).</summary>
/// <remarks>
/// A cartridge holds up to 32 banks of 16 KB. Bank 0 holds the program that shows the slideshow,
/// and the screens follow from bank 1 up, each taking as many banks as its pixels fill.
/// </remarks>
public static class CartridgeExport
{
    /// <summary>How many banks the GX4000's cartridge can hold.</summary>
    public const int MaxBanks = 32;

    /// <summary>One bank — the cartridge's unit of space.</summary>
    public const int BankSize = 16384;

    /// <summary>Where the program's stack starts.</summary>
    public const int Stack = 0xBFF0;

    /// <summary>Why a project cannot be exported as a cartridge image, or <c>null</c> if it can.</summary>
    public static string? Unsupported(Project project)
    {
        if (project.Machine != MachineKind.Plus)
        {
            return "Cartridge.PlusOnly";
        }
        return project.Format.IsSprites ? "Sprites.ScreensOnly" : null;
    }
    /// <summary>How many 16 KB banks one screen's pixels fill.</summary>
    public static int BanksPerScreen(ScreenFormat format) => format.MemorySize / BankSize;

    /// <summary>How many banks a project of <paramref name="screens"/> pages needs, program included.</summary>
    public static int BanksNeeded(ScreenFormat format, int screens) =>
        1 + screens * BanksPerScreen(format);

    /// <summary>Writes the cartridge image for <paramref name="project"/>, with the chosen pages
    /// in the order the slideshow shows them.</summary>
    /// <exception cref="ArgumentException">Nothing to put on the cartridge, or more screens than the banks hold.</exception>
    public static CartridgeResult Write(Project project, IReadOnlyList<int> pages)
    {
        if (Unsupported(project) is { } reason)
        {
            throw new NotSupportedException(reason);
        }
        var chosen = pages.Distinct().ToList();
        if (chosen.Count == 0) { throw new ArgumentException("No page to put on the cartridge.", nameof(pages)); }
        if (chosen.Any(p => p is < 0 or >= Project.PageCount))
        {
            throw new ArgumentOutOfRangeException(nameof(pages));
        }
        var format = project.Format;
        if (BanksNeeded(format, chosen.Count) > MaxBanks)
        {
            throw new ArgumentException("Too many screens for a cartridge.", nameof(pages));
        }

        var banks = new List<byte[]> { Program(format, project.Palette, chosen.Count) };
        foreach (int page in chosen)
        {
            var data = ScreenCodec.Encode(project.Pages[page].Image, format);
            for (int offset = 0; offset < data.Length; offset += BankSize)
            {
                banks.Add(data[offset..(offset + BankSize)]);
            }
        }
        return new CartridgeResult(CprFile(banks), banks.Count, chosen);
    }

    /// <summary>The Z80 program in bank 0: a slideshow.</summary>
    /// <remarks>
    /// It sets up the hardware, the CRTC and the palette, then copies each screen from its banks
    /// into screen memory and waits for a key before the next, over and over.
    /// </remarks>
    public static byte[] Program(ScreenFormat format, Palette palette, int screens)
    {
        int mode = (int)format.Mode;
        int banksPerScreen = BanksPerScreen(format);
        bool overscan = format.Layout == ScreenLayout.Overscan;
        var asm = new Z80Assembler(0);
        asm.Emit(0xf3); // di
        asm.Emit(0x31, Stack & 0xff, Stack >> 8); // ld sp, &bff0
        asm.Emit(0xed, 0x56); // im 1
        asm.Jp("start");
        while (asm.Here < 0x38) { asm.Emit(0x00); } // Filled up to the interrupt vector.

        asm.Emit(0xfb, 0xc9); // ei / ret

        asm.Label("start");
        asm.Emit(0x01, 0x82, 0xf7, 0xed, 0x49); // PPI control.
        foreach (var (register, value) in new[]
        {
            (7, 0x3f), (8, 0x00), (9, 0x00), (0xa, 0x00),
        })
        {
            asm.Emit(0x01, register, 0xf4, 0xed, 0x49); // ld bc,&f4<r> / out (c),c
            asm.Emit(0x01, 0xc0, 0xf6, 0xed, 0x49);     // ld bc,&f6c0 / out (c),c
            asm.Emit(0x01, 0x00, 0xf6, 0xed, 0x49);
            asm.Emit(0x01, value, 0xf4, 0xed, 0x49);
            asm.Emit(0x01, 0x80, 0xf6, 0xed, 0x49);
            asm.Emit(0x01, 0x00, 0xf6, 0xed, 0x49);
        }
        asm.Emit(0x01, 0x88 | mode, 0x7f, 0xed, 0x49); // Mode.

        asm.LdHl("crtc");
        asm.Call("setcrtc");
        PlusPalette.Emit(asm, palette, format.InkCount);

        asm.Label("show");
        for (int screen = 0; screen < screens; screen++)
        {
            for (int half = 0; half < banksPerScreen; half++)
            {
                int bank = 1 + screen * banksPerScreen + half;
                int window = overscan ? format.MemoryBase + half * BankSize : format.MemoryBase;
                asm.Emit(0x01, 0x80 + bank, 0xdf, 0xed, 0x49); // Select the bank.
                asm.Emit(0x01, 0x80 | mode, 0x7f, 0xed, 0x49);
                asm.Ldir(0xc000, window, BankSize);
                asm.Emit(0x01, 0x88 | mode, 0x7f, 0xed, 0x49);
            }
            PlusPalette.EmitKeyStroke(asm); // Wait for another key between pictures.
        }
        asm.Jp("show");

        // Program the CRTC from the table at hl, up to the 255 that ends it.
        asm.Label("setcrtc");
        asm.Emit(0x7e, 0xfe, 0xff, 0xc8); // ld a,(hl) / cp 255 / ret z
        asm.Emit(0x01, 0x00, 0xbc, 0xed, 0x79); // ld bc,&bc00 / out (c),a
        asm.Emit(0x23, 0x7e, 0x04, 0xed, 0x79, 0x23); // inc hl / ld a,(hl) / inc b / out (c),a / inc hl
        asm.Jr("setcrtc", 0x18);

        PlusPalette.EmitKeyWait(asm);

        asm.Label("crtc");
        foreach (var (register, value) in Crtc(format))
        {
            asm.Emit(register, value);
        }
        asm.Emit(0xff); // Terminator.

        var image = asm.ToBytes();
        if (image.Length > BankSize)
        {
            throw new InvalidOperationException("The cartridge program does not fit in bank 0.");
        }
        return image;
    }

    /// <summary>The CRTC register values for a format; an overscan screen has its overscan
    /// values laid over the standard ones.</summary>
    public static IReadOnlyList<(int Register, int Value)> Crtc(ScreenFormat format)
    {
        var crtc = new SortedDictionary<int, int>
        {
            [0] = 63, [1] = 40, [2] = 46, [3] = 0x8e, [4] = 38, [5] = 0, [6] = 25, [7] = 30,
            [8] = 0, [9] = 7, [10] = 0, [11] = 0, [12] = 0x30, [13] = 0,
        };
        if (format.Layout == ScreenLayout.Overscan)
        {
            foreach (var (register, value) in OverscanViewer.OverscanCrtc(format))
            {
                crtc[register] = value;
            }
        }
        return crtc.Select(kv => (kv.Key, kv.Value)).ToList();
    }

    /// <summary>Wraps the banks in a RIFF container — the .CPR cartridge format.</summary>
    public static byte[] CprFile(IReadOnlyList<byte[]> banks)
    {
        if (banks.Count > MaxBanks || banks.Count == 0) { throw new ArgumentOutOfRangeException(nameof(banks)); }
        using var stream = new MemoryStream();
        using var writer = new BinaryWriter(stream);
        writer.Write(Encoding.ASCII.GetBytes("RIFF"));
        writer.Write(4 + banks.Count * (8 + BankSize));
        writer.Write(Encoding.ASCII.GetBytes("AMS!"));
        for (int i = 0; i < banks.Count; i++)
        {
            if (banks[i].Length > BankSize) { throw new ArgumentException("A bank holds 16 KB.", nameof(banks)); }
            writer.Write(Encoding.ASCII.GetBytes($"cb{i:D2}"));
            writer.Write(BankSize);
            writer.Write(banks[i]);
            writer.Write(new byte[BankSize - banks[i].Length]);
        }
        writer.Flush();
        return stream.ToArray();
    }

    /// <summary>Reads the banks back out of a .CPR, for tests and anything else that wants them.</summary>
    public static IReadOnlyList<byte[]> ReadBanks(byte[] cpr)
    {
        if (cpr.Length < 12 || Encoding.ASCII.GetString(cpr, 0, 4) != "RIFF"
            || Encoding.ASCII.GetString(cpr, 8, 4) != "AMS!")
        {
            throw new InvalidDataException("Not a .CPR file.");
        }
        var banks = new List<byte[]>();
        int offset = 12;
        while (offset + 8 <= cpr.Length)
        {
            int length = BitConverter.ToInt32(cpr, offset + 4);
            banks.Add(cpr[(offset + 8)..(offset + 8 + length)]);
            offset += 8 + length + (length & 1);
        }
        return banks;
    }
}
