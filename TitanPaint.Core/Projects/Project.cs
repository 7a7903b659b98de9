using System.Linq;
using TitanPaint.Core.Hardware;
using TitanPaint.Core.Imaging;

namespace TitanPaint.Core.Projects;

/// <summary>
/// Eight pages sharing a machine, a screen format and a palette.
///
/// Inks are shared too: selecting a page never changes what a pen means, so moving
/// an ink repaints pixels on every page at once.
/// </summary>
public sealed class Project
{
    public const int PageCount = 8;
    public const int MainPage = 0;

    private readonly Page[] pages = new Page[PageCount];
    private int activePage;

    public Project(MachineKind machine, ScreenFormat format, Palette? palette = null)
    {
        // The sprites format is refused on any other machine before a palette is built, so a
        // default palette is never created for a combination that cannot exist.
        if (format.IsSprites && machine != MachineKind.Plus)
            throw new ArgumentException(
                "Hardware sprites only exist on the CPC Plus and the GX4000.", nameof(format));

        palette ??= DefaultPalettes.Create(machine, format);
        // A palette passed in must match the machine; a default one is made for it otherwise.
        if (palette.Machine != machine)
            throw new ArgumentException("The palette belongs to another machine.", nameof(palette));

        Machine = machine;
        Format = format;
        Palette = palette;

        // Every page starts as a blank image of the format's size and ink count, so all eight
        // always exist and share one geometry.
        for (int i = 0; i < PageCount; i++)
            pages[i] = new Page(new IndexedImage(format.Width, format.Height, format.InkCount));
    }

    public MachineKind Machine { get; }
    public ScreenFormat Format { get; }
    public Palette Palette { get; }

    public IReadOnlyList<Page> Pages => pages;

    public int ActivePageIndex
    {
        get => activePage;
        set
        {
            // The uint cast rejects negative indices in the same comparison as those past the last
            // page.
            if ((uint)value >= PageCount) throw new ArgumentOutOfRangeException(nameof(value));
            activePage = value;
        }
    }

    public Page ActivePage => pages[activePage];

    // ---- inks -----------------------------------------------------------------------

    /// <summary>
    /// Moves an ink slot, repainting every pixel on every page.
    /// Returns the map from old to new indices (new[old] = map[old]).
    ///
    /// In sprites mode the transparent ink stays at index 0, so only inks 1 to 15 move.
    /// </summary>
    public byte[] MoveInk(int from, int to)
    {
        int count = Format.InkCount;
        if ((uint)from >= count) throw new ArgumentOutOfRangeException(nameof(from));
        if ((uint)to >= count) throw new ArgumentOutOfRangeException(nameof(to));

        if (Format.IsSprites && (from == 0 || to == 0))
            throw new ArgumentException("The transparent ink of a sprites sheet stays ink 0.");

        // An identity map when nothing moves, so callers can apply the result without checking.
        if (from == to)
            return Enumerable.Range(0, Palette.InkSlots).Select(i => (byte)i).ToArray();

        // Build an ordering and read the map out of it, so the palette and the pixel
        // remap cannot drift apart.
        List<int> order = Enumerable.Range(0, Palette.InkSlots).ToList();
        // Taking the ink out and inserting it at the target shifts the inks in between by one.
        // Example: moving 2 to 5 gives the order 0,1,3,4,5,2,6..., so map[2]=5 and map[3]=2.
        order.RemoveAt(from);
        order.Insert(to, from);

        var map = new byte[Palette.InkSlots];
        for (int visual = 0; visual < order.Count; visual++)
            map[order[visual]] = (byte)visual;

        // The palette and every page are changed with the same order, so pens and pixels stay
        // matched.
        Palette.Reorder(order);
        foreach (Page page in pages)
            page.Image.Remap(map);

        return map;
    }
}
