/*
 * Keeps seventeen colours of one machine kind: pens 0-15, then the border at index 16, all
 * starting black. The indexer checks every pen number through CheckPen and refuses colours of the
 * other machine, so the array only ever holds colours of the palette's own machine. Clone, Reorder
 * and equality work on the whole array directly.
 */
namespace TitanPaint.Core.Hardware;

/// <summary>A programmable palette: 17 slots (pens 0-15 plus border) of one machine.</summary>
public sealed class Palette : IEquatable<Palette>
{
    public const int InkSlots = 16;
    public const int BorderPen = 16;

    private readonly HardwareColor[] pens = new HardwareColor[17];

    public Palette(MachineKind machine)
    {
        Machine = machine;
        var black = machine == MachineKind.Classic ? HardwareColor.Classic(0) : HardwareColor.Plus(0, 0, 0);
        Array.Fill(pens, black);
    }

    public MachineKind Machine { get; }

    public HardwareColor this[int pen]
    {
        get => pens[CheckPen(pen)];
        set
        {
            if (value.Machine != Machine)
                throw new ArgumentException($"A {value.Machine} colour cannot be used in a {Machine} palette.", nameof(value));
            pens[CheckPen(pen)] = value;
        }
    }

    public HardwareColor Border { get => this[BorderPen]; set => this[BorderPen] = value; }

    public Palette Clone()
    {
        var copy = new Palette(Machine);
        // Overwrites the constructor's black fill in all 17 slots, so the clone has its own array.
        Array.Copy(pens, copy.pens, pens.Length);
        return copy;
    }

    /// <summary>Renumbers the 16 inks: slot i ends up holding the colour of slot order[i].</summary>
    public void Reorder(IReadOnlyList<int> order)
    {
        if (order.Count != InkSlots)
            throw new ArgumentException("The order must list the 16 inks.", nameof(order));
        // Reads come from a snapshot, so an order beginning 1, 0 swaps inks 0 and 1 instead of
        // copying ink 1 into both; the border slot is left as it was.
        var previous = (HardwareColor[])pens.Clone();
        for (var i = 0; i < InkSlots; i++)
            pens[i] = previous[order[i]];
    }

    public bool Equals(Palette? other) =>
        other is not null && other.Machine == Machine && pens.AsSpan().SequenceEqual(other.pens);

    public override bool Equals(object? obj) => Equals(obj as Palette);

    public override int GetHashCode()
    {
        var hash = new HashCode();
        hash.Add(Machine);
        foreach (var pen in pens)
            hash.Add(pen);
        return hash.ToHashCode();
    }

    private static int CheckPen(int pen)
    {
        // The unsigned cast turns negative pens into huge values, so one comparison rejects both
        // -1 and 17.
        if ((uint)pen > BorderPen)
            throw new ArgumentOutOfRangeException(nameof(pen), pen, "Pens are 0-15, border is 16.");
        return pen;
    }
}
