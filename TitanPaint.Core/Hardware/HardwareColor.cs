namespace TitanPaint.Core.Hardware;

/// <summary>One colour of either CPC machine, with every encoding at hand.</summary>
public readonly record struct HardwareColor : IEquatable<HardwareColor>
{
    /// <summary>
    /// Firmware numbers run 0 to 26, one per combination of three levels in each of green, red and
    /// blue.
    /// </summary>
    public const int ClassicColorCount = 27;

    /// <summary>
    /// Classic colours keep levels 0-2 here; Plus colours keep 0-15, so the meaning of these fields
    /// depends on Machine.
    /// </summary>
    private readonly byte r, g, b;

    private HardwareColor(MachineKind machine, byte r, byte g, byte b)
    {
        Machine = machine;
        this.r = r; this.g = g; this.b = b;
    }

    public MachineKind Machine { get; }

    /// <summary>
    /// A classic CPC colour by firmware number (AMSDOS 0-26) — the colour the ROM
    /// draws, with its documented name.
    /// </summary>
    public static HardwareColor Classic(int firmwareNumber)
    {
        // The unsigned cast also rejects negative numbers in the same comparison.
        if ((uint)firmwareNumber >= ClassicColorCount)
            throw new ArgumentOutOfRangeException(nameof(firmwareNumber), firmwareNumber, "Classic CPC colours are 0-26.");
        // Firmware number = 9*green + 3*red + blue; for example 15 gives red 2, green 1, blue 0.
        return new HardwareColor(
            MachineKind.Classic,
            (byte)((firmwareNumber / 3) % 3),
            (byte)(firmwareNumber / 9),
            (byte)(firmwareNumber % 3));
    }

    /// <summary>
    /// The classic colour whose displayed value is closest to this (e.g. to reproduce
    /// an unedited Plus screen on a classic machine). Classic colours map to themselves.
    /// </summary>
    public HardwareColor NearestClassic()
    {
        // Cuts a 0-15 component into three bands: 0-3 gives 0, 4-11 gives 1, 12-15 gives 2.
        int Level(int v) => v <= 3 ? 0 : v <= 11 ? 1 : 2;
        if (Machine == MachineKind.Classic)
            return this;
        // Built with the same 9*green + 3*red + blue weighting that FirmwareNumber inverts.
        return Classic(9 * Level(g) + 3 * Level(r) + Level(b));
    }

    /// <summary>A CPC Plus colour by its 0-15 red/green/blue components.</summary>
    public static HardwareColor Plus(int red, int green, int blue)
    {
        if ((uint)red > 15 || (uint)green > 15 || (uint)blue > 15)
            throw new ArgumentOutOfRangeException(nameof(red), "CPC Plus components are 0-15.");
        return new HardwareColor(MachineKind.Plus, (byte)red, (byte)green, (byte)blue);
    }

    /// <summary>The AMSDOS firmware colour number (classic CPC only).</summary>
    public int FirmwareNumber
    {
        get
        {
            if (Machine != MachineKind.Classic)
                throw new InvalidOperationException("A CPC Plus colour has no firmware number.");
            // Only valid while r, g and b hold levels 0-2; for example green 1, red 2, blue 0
            // gives 15.
            return 9 * g + 3 * r + b;
        }
    }

    /// <summary>The hardware gate array value, RGB in the low bits (classic CPC only).</summary>
    public byte GateArrayValue => GateArrayValues[FirmwareNumber];

    /// <summary>The firmware's name for this colour (classic CPC only).</summary>
    public string ClassicName => ClassicNames[FirmwareNumber];

    public int Red => r;
    public int Green => g;
    public int Blue => b;

    /// <summary>The colour word the Plus ASIC latches: <c>0000 GGGG RRRR BBBB</c>.</summary>
    public ushort AsicWord
    {
        get
        {
            if (Machine != MachineKind.Plus)
                throw new InvalidOperationException("A classic colour has no ASIC word.");
            // Green 3, red 10, blue 5 gives 0x3A5.
            return (ushort)((g << 8) | (r << 4) | b);
        }
    }

    /// <summary>The reference display colour of this hardware colour.</summary>
    public Rgb24 DisplayRgb => GetDisplayRgb(DisplayProfile.Reference);

    /// <summary>The display colour of this colour on the given monitor profile.</summary>
    public Rgb24 GetDisplayRgb(DisplayProfile profile)
    {
        // Multiplying by 17 spreads 0-15 over 0-255 exactly, so 15 gives 255.
        if (Machine == MachineKind.Plus)
            return new Rgb24((byte)(r * 17), (byte)(g * 17), (byte)(b * 17));
        if (profile == DisplayProfile.Monitor)
            return MonitorColors.Classic[FirmwareNumber];
        return new Rgb24(ClassicLevels[r], ClassicLevels[g], ClassicLevels[b]);
    }

    /// <summary>Decodes a classic CPC gate-array value (either encoding) to a colour.</summary>
    public static HardwareColor FromGateArrayValue(byte value)
    {
        // Only the low five bits choose the colour, so forcing bit 6 on accepts values with or
        // without the 0x40 command bits.
        var firmware = Array.IndexOf(GateArrayValues, (byte)((value & 0x1F) | 0x40));
        // Five low-bit patterns are not in the table; each is sent to a firmware colour that is
        // already listed, so decoding is many-to-one.
        if (firmware < 0)
            firmware = (value & 0x1F) switch { 0x01 => 13, 0x08 => 7, 0x09 => 25, 0x10 => 1, 0x11 => 19,
                                               _ => throw new ArgumentOutOfRangeException(nameof(value)) };
        return Classic(firmware);
    }

    public override string ToString() =>
        Machine == MachineKind.Classic
            ? $"Classic {FirmwareNumber} ({ClassicName})"
            : $"Plus &{g:X}{r:X}{b:X}";

    /// <summary>The gate array values of all 27 classic colours, indexed by firmware number.</summary>
    private static readonly byte[] GateArrayValues =
    {
        0x54, // 0 black
        0x44, // 1 blue
        0x55, // 2 bright blue
        0x5C, // 3 red
        0x58, // 4 magenta
        0x5D, // 5 mauve
        0x4C, // 6 bright red
        0x45, // 7 purple
        0x4D, // 8 bright magenta
        0x56, // 9 green
        0x46, // 10 cyan
        0x57, // 11 sky blue
        0x5E, // 12 yellow
        0x40, // 13 white
        0x5F, // 14 pastel blue
        0x4E, // 15 orange
        0x47, // 16 pink
        0x4F, // 17 pastel magenta
        0x52, // 18 bright green
        0x42, // 19 sea green
        0x53, // 20 bright cyan
        0x5A, // 21 lime
        0x59, // 22 pastel green
        0x5B, // 23 pastel cyan
        0x4A, // 24 bright yellow
        0x43, // 25 pastel yellow
        0x4B, // 26 bright white
    };

    /// <summary>
    /// Indexed by firmware number, in the same order as GateArrayValues.
    /// </summary>
    private static readonly string[] ClassicNames =
    {
        "Black", "Blue", "Bright Blue", "Red", "Magenta", "Mauve", "Bright Red", "Purple",
        "Bright Magenta", "Green", "Cyan", "Sky Blue", "Yellow", "White", "Pastel Blue",
        "Orange", "Pink", "Pastel Magenta", "Bright Green", "Sea Green", "Bright Cyan", "Lime",
        "Pastel Green", "Pastel Cyan", "Bright Yellow", "Pastel Yellow", "Bright White",
    };

    /// <summary>
    /// Reference brightness for classic levels 0, 1 and 2.
    /// </summary>
    private static readonly byte[] ClassicLevels = { 0, 128, 255 };
}
