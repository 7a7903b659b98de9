namespace TitanPaint.Core.Hardware;

/// <summary>
/// Firmware power-on palettes. Ink numbers are always 0-15; the hardware colour
/// behind an ink comes from the firmware's colour numbers below.
/// </summary>
public static class DefaultPalettes
{
    /// <summary>
    /// A firmware colour number, converted the same way as the inks.
    /// </summary>
    public const int DefaultBorder = 1;

    // Firmware colour numbers (Classic) per ink.
    private static readonly int[] Mode0 =
        { 0, 25, 24, 15, 6, 3, 5, 4, 11, 2, 1, 19, 9, 10, 13, 26 };
    private static readonly int[] Mode1 = { 0, 2, 26, 6 };
    private static readonly int[] Mode2 = { 0, 26 };

    public static IReadOnlyList<int> FirmwareNumbers(ScreenMode mode) => mode switch
    {
        ScreenMode.Mode0 => Mode0,
        ScreenMode.Mode1 => Mode1,
        ScreenMode.Mode2 => Mode2,
        _ => throw new ArgumentOutOfRangeException(nameof(mode))
    };

    /// <summary>The firmware's power-on palette for a mode, as colours.</summary>
    public static Palette Create(MachineKind machine, ScreenMode mode)
    {
        var palette = new Palette(machine);
        var numbers = FirmwareNumbers(mode);
        // Inks past the mode's list keep whatever a new Palette holds.
        for (int ink = 0; ink < numbers.Count; ink++)
        {
            var classic = HardwareColor.Classic(numbers[ink]);
            // PLUS firmware holds the equivalent colour in PLUS space.
            palette[ink] = machine == MachineKind.Classic ? classic : ToPlus(classic);
        }

        var border = HardwareColor.Classic(DefaultBorder);
        palette.Border = machine == MachineKind.Classic ? border : ToPlus(border);
        return palette;
    }

    /// <summary>Default for a format: sprites always use MODE 0's palette.</summary>
    public static Palette Create(MachineKind machine, ScreenFormat format)
        => Create(machine, format.IsSprites ? ScreenMode.Mode0 : format.Mode);

    /// <summary>
    /// Classic levels 0/1/2 mean 0/8/15 in PLUS; nothing in between.
    /// </summary>
    private static HardwareColor ToPlus(HardwareColor classic)
    {
        // Each Classic channel step is 0, 1 or 2; anything above 1 maps to full level 15.
        static int Level(int step) => step switch { 0 => 0, 1 => 8, _ => 15 };
        return HardwareColor.Plus(Level(classic.Red), Level(classic.Green), Level(classic.Blue));
    }
}
