namespace TitanPaint.Core.Tools;

/// <summary>
/// A 4×4 tile of the dither mode: the set cells take the ink, the others are its holes. The tile
/// repeats over the whole picture.
/// </summary>
public sealed class DitherPattern
{
    // The order in which a 4×4 ordered dither sets its cells: the first n cells of it spread n
    // dots as evenly as a 4×4 tile allows, and the first 8 make a checkerboard.
    private static readonly int[] Order = [0, 8, 2, 10, 12, 4, 14, 6, 3, 11, 1, 9, 15, 7, 13, 5];

    /// <summary>The tiles the dither window offers, from the lightest to the densest: the ordered
    /// dither at 1 to 15 cells of 16, with plain rows beside the checkerboard.</summary>
    public static IReadOnlyList<DitherPattern> Presets { get; } = MakePresets();

    // One bit a cell, bit y * 4 + x.
    private readonly int cells;

    private DitherPattern(string key, int cells)
    {
        Key = key;
        this.cells = cells;
    }

    /// <summary>The name the settings store and the string "Dither.Pattern." + Key shows.</summary>
    public string Key { get; }

    /// <summary>The share of the tile's cells that are set, from 0 to 1.</summary>
    public double Density => System.Numerics.BitOperations.PopCount((uint)cells) / 16.0;

    public static DitherPattern Preset(int index) => Presets[index];

    /// <summary>The index of the preset with this key; an unknown key gives the default,
    /// "Checker", so a stored key always yields a valid index.</summary>
    public static int IndexOf(string key)
    {
        for (int i = 0; i < Presets.Count; i++)
            if (Presets[i].Key == key) return i;
        return IndexOf("Checker");
    }

    /// <summary>Whether the tile's cell (x, y) is set. Both coordinates wrap at 4, negatives too,
    /// so a picture position plus an offset can be passed as it is.</summary>
    public bool IsSet(int x, int y) => (cells >> ((y & 3) * 4 + (x & 3)) & 1) != 0;

    static List<DitherPattern> MakePresets()
    {
        var presets = new List<DitherPattern>();
        for (int n = 1; n < 16; n++)
        {
            int cells = 0;
            for (int cell = 0; cell < 16; cell++)
                if (Order[cell] < n) cells |= 1 << cell;
            presets.Add(new DitherPattern(n == 8 ? "Checker" : "Ordered" + n, cells));
            // Every other row set: 8 cells of 16, like the checkerboard.
            if (n == 8) presets.Add(new DitherPattern("Rows", 0x0F0F));
        }
        return presets;
    }
}
