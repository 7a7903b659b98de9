/*
 * Exports a Plus sprite sheet as 256-byte sprites up to the last one that holds ink, together with
 * a 15-word palette file. Each is checked with and without AMSDOS headers. Blank, cut-off and
 * oversized sheets and non-sprite formats are checked too.
 */
using TitanPaint.Core.Codecs;
using TitanPaint.Core.Hardware;
using TitanPaint.Core.Imaging;
using TitanPaint.Core.Projects;

namespace TitanPaint.Core.Tests;

public class SpriteFileTests
{
    [Fact]
    public void SpritesGoOutUpToTheLastUsedCellWithTheirPalette()
    {
        var project = new Project(MachineKind.Plus, ScreenFormat.Sprites(ScreenMode.Mode0));
        var format = project.Format;
        var image = project.ActivePage.Image;
        image[0, 0] = 3;
        // x=37, y=23 is column 2, row 1 of 16 by 16 sprites, so sprite 1*10+2 = 12 at (5, 7)
        // within it.
        image[2 * 16 + 5, 16 + 7] = 15;   // sprite 12: ten sprites to a row
        project.Palette[15] = HardwareColor.Plus(1, 2, 3);

        var result = SpriteFile.Write(image, format, project.Palette, true, "ship");

        // Sprites 1 to 11 are blank but still written, because the count runs to the last used
        // sprite, 12.
        Assert.Equal(13, result.Count);
        Assert.Equal(("SHIP", "SPR", SpriteFile.SpriteAddress, 13 * 256),
            AmsdosHeader.TryParse(result.Sprites) is { } s ? (s.Name, s.Extension, s.LoadAddress, s.Length) : default);
        var sprites = result.Sprites[AmsdosHeader.Size..];
        Assert.Equal(13 * 256, sprites.Length);
        Assert.Equal(3, sprites[0]);
        // One byte a pixel: sprite 12 starts at 12*256, and row 7, column 5 adds 7*16+5.
        Assert.Equal(15, sprites[12 * 256 + 7 * 16 + 5]);
        // Blank pixels are zero bytes, so only the two inked pixels show.
        Assert.Equal(2, sprites.Count(b => b != 0));
        // 30 bytes are 15 inks of two bytes each; ink 0 is not written.
        Assert.Equal(("SHIP", "SPL", SpriteFile.PaletteAddress, 30),
            AmsdosHeader.TryParse(result.Palette) is { } p ? (p.Name, p.Extension, p.LoadAddress, p.Length) : default);
        // Inks 1 to 15 as 0000 GGGG RRRR BBBB: ink 1 is pastel yellow, ink 15 green 2, red 1, blue 3.
        var words = result.Palette[AmsdosHeader.Size..];
        // Little-endian 0x0FF8 is green F, red F, blue 8.
        Assert.Equal([0xF8, 0x0F], words[..2]);
        // 0x0213 for ink 15 is green 2, red 1, blue 3.
        Assert.Equal([0x13, 0x02], words[28..]);
        // Without headers the bytes are the headered files minus their headers.
        var raw = SpriteFile.Write(image, format, project.Palette, false);
        Assert.Equal(sprites, raw.Sprites);
        Assert.Equal(words, raw.Palette);
    }

    [Fact]
    public void EmptyPartialAndOversizedSheets()
    {
        var format = ScreenFormat.Sprites(ScreenMode.Mode2);   // 40 by 13 sprites, the last row cut
        var palette = DefaultPalettes.Create(MachineKind.Plus, format);
        var image = new IndexedImage(format.Width, format.Height, format.InkCount);
        Assert.Equal(0, SpriteFile.Count(image, format));

        image[format.Width - 1, format.Height - 1] = 9;
        // The bottom-right pixel makes the last sprite, 40*13-1 = 519, the last used one, so all
        // 520 count.
        Assert.Equal(520, SpriteFile.Count(image, format));
        var last = SpriteFile.Sprite(image, format, 519);
        // The cut last row leaves that pixel on row 7 of its sprite, at column 15.
        Assert.Equal(9, last[7 * 16 + 15]);
        Assert.Equal(520 * 256, SpriteFile.Write(image, format, palette, false).Sprites.Length);
        // The raw 520*256-byte sheet is written, but the same sheet with headers is refused.
        Assert.Throws<ArgumentException>(() => SpriteFile.Write(image, format, palette, true));
        Assert.Throws<ArgumentException>(() => SpriteFile.Write(image, ScreenFormat.Standard(ScreenMode.Mode2), palette, false));
    }
}
