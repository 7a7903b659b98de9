namespace TitanPaint.Core.Hardware;

/// <summary>The named screen layouts a document can be built from.</summary>
public enum ScreenLayout
{
    /// <summary>The normal 16 KiB screen of 40 characters by 25 rows.</summary>
    Standard,

    /// <summary>A 32 KiB screen of 48 characters by 34 rows.</summary>
    Overscan,

    /// <summary>A standard-sized screen made of 16x16 pixel hardware sprite tiles.</summary>
    Sprites,
}

/// <summary>
/// Every screen parameter of a Titan Paint document: hardware display mode, layout, and
/// the CRTC settings the exported snapshot must import with.
/// </summary>
public sealed record ScreenFormat
{
    /// <summary>A hardware sprite is a 16x16 pixel tile.</summary>
    public const int SpriteSize = 16;

    /// <summary>Scanlines in one character row.</summary>
    public const int ScanlinesPerRow = 8;

    /// <summary>The monitor's display width in horizontal units.</summary>
    public const double MonitorWidthUnits = 768;

    /// <summary>The monitor's display height in vertical units.</summary>
    public const double MonitorHeightUnits = 544;

    private ScreenFormat(ScreenMode mode, ScreenLayout layout, int charsPerLine, int charRows, int startAddress)
    {
        Mode = mode;
        Layout = layout;
        CharsPerLine = charsPerLine;
        CharRows = charRows;
        StartAddress = startAddress;
    }

    /// <summary>The normal 40x25-character, 16 KiB layout.</summary>
    public static ScreenFormat Standard(ScreenMode mode) => new(mode, ScreenLayout.Standard, 40, 25, 0x3000);

    /// <summary>The overscan layout: 48x34 character positions in 32 KiB.</summary>
    public static ScreenFormat Overscan(ScreenMode mode) => new(mode, ScreenLayout.Overscan, 48, 34, 0x0C00);

    /// <summary>A screen made of 16x16 hardware sprite tiles.</summary>
    public static ScreenFormat Sprites(ScreenMode mode) => new(mode, ScreenLayout.Sprites, 40, 25, 0x3000);

    /// <summary>The format a document of this mode and layout uses.</summary>
    public static ScreenFormat Create(ScreenMode mode, ScreenLayout layout) => layout switch
    {
        ScreenLayout.Overscan => Overscan(mode),
        ScreenLayout.Sprites => Sprites(mode),
        _ => Standard(mode),
    };

    /// <summary>Whether this is the hardware sprite layout.</summary>
    public bool IsSprites => Layout == ScreenLayout.Sprites;

    /// <summary>Hardware sprites across a sprite screen.</summary>
    public int SpriteColumns => Width / SpriteSize;

    /// <summary>Hardware sprite rows down a sprite screen.</summary>
    public int SpriteRows => (Height + SpriteSize - 1) / SpriteSize;

    /// <summary>The row-major index of the sprite holding the pixel (x, y).</summary>
    public int SpriteIndex(int x, int y) => y / SpriteSize * SpriteColumns + x / SpriteSize;

    public ScreenMode Mode { get; }
    public ScreenLayout Layout { get; }

    /// <summary>Characters per line (40 standard, 48 overscan).</summary>
    public int CharsPerLine { get; }

    /// <summary>Character rows (25 standard, 34 overscan).</summary>
    public int CharRows { get; }

    /// <summary>The 6845 start address the loader sets (multiple of 512).</summary>
    public int StartAddress { get; }

    /// <summary>
    /// The border left and right of the image on a monitor's 768x544 display, in those
    /// units. Zero for overscan, whose image fills the monitor edge to edge.
    /// </summary>
    public double BorderWidthUnits =>
        Math.Max(0, (MonitorWidthUnits - Width * Mode.PixelWidthUnits()) / 2);

    /// <summary>Top border height in monitor vertical units.</summary>
    public double BorderTopUnits => SpareHeightUnits * TopShare;

    /// <summary>Bottom border height in monitor vertical units.</summary>
    public double BorderBottomUnits => SpareHeightUnits * (1 - TopShare);

    /// <summary>
    /// Standard layout uses 200 lines times 2 units, 400, leaving 144, of which 82 go above and 62
    /// below.
    /// </summary>
    private double SpareHeightUnits =>
        Math.Max(0, MonitorHeightUnits - Height * ScreenModeInfo.PixelHeightUnits);

    /// <summary>Share of the vertical border above the image.</summary>
    private const double TopShare = 0.5694444444444444;

    /// <summary>Bytes per character line.</summary>
    public int BytesPerLine => CharsPerLine * 2;

    /// <summary>
    /// Standard mode 1 gives 80 bytes times 4 pixels, 320 wide; mode 0 gives 160.
    /// </summary>
    public int Width => BytesPerLine * Mode.PixelsPerByte();
    public int Height => CharRows * ScanlinesPerRow;

    /// <summary>Inks in the mode's palette.</summary>
    public int InkCount => IsSprites ? Palette.InkSlots : Mode.InkCount();

    /// <summary>Snapshot size of the screen memory in bytes.</summary>
    public int MemorySize => Layout == ScreenLayout.Overscan ? 0x8000 : 0x4000;

    /// <summary>The aligned base of the screen's memory block (0x0000/0x4000/0x8000/0xC000).</summary>
    public int MemoryBase => ((StartAddress >> 12) & 3) * 0x4000;

    /// <summary>The CRTC scanning address of the byte at (byteX, y).</summary>
    public int Address(int byteX, int y)
    {
        if ((uint)byteX >= BytesPerLine) throw new ArgumentOutOfRangeException(nameof(byteX));
        if ((uint)y >= Height) throw new ArgumentOutOfRangeException(nameof(y));
        // Each character position spans two bytes, so CharsPerLine also counts words per character
        // row.
        var charAddress = StartAddress + (y / ScanlinesPerRow) * CharsPerLine + byteX / 2;
        var line = y % ScanlinesPerRow;
        // Bits 12-13 choose the bank, the scanline within the row goes to bits 11-13 of the
        // offset, and the ten-bit word counter doubled plus the low byte bit gives the byte. The
        // standard start 0x3000 with (0,0) gives 0xC000.
        return ((charAddress >> 12) & 3) << 14 | line << 11 | (charAddress & 0x3FF) << 1 | byteX & 1;
    }

    /// <summary>The address of the byte that holds a pixel.</summary>
    public int AddressOfPixel(int x, int y) => Address(x / Mode.PixelsPerByte(), y);

    /// <summary>An offset relative to a snapshot block's start, wrapped to the block.</summary>
    public int DumpOffset(int address) => (address - MemoryBase) & 0xFFFF;
}
