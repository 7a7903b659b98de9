/*
 * Checks the palette file codec and the BASIC palette line. A Classic palette written with or
 * without its 128-byte header reads back with the same mode and colours. Plus palettes, short
 * files and a bad first byte are refused. InkLine lists the pens of the mode and the border as
 * firmware numbers.
 */
using TitanPaint.Core.Codecs;
using TitanPaint.Core.Hardware;

namespace TitanPaint.Core.Tests;

public class PaletteFileTests
{
    [Theory]
    [InlineData(ScreenMode.Mode0, true)]
    [InlineData(ScreenMode.Mode2, false)]
    public void SavedPaletteLoadsTheSame(ScreenMode mode, bool withHeader)
    {
        var palette = DefaultPalettes.Create(MachineKind.Classic, mode);
        palette[1] = HardwareColor.Classic(20);
        palette.Border = HardwareColor.Classic(13);

        var file = OcpPalette.Write(palette, mode, withHeader, "pic");

        Assert.Equal(OcpPalette.Size + (withHeader ? 128 : 0), file.Length);
        Assert.Equal(withHeader, AmsdosHeader.TryParse(file) is { Extension: "PAL" });
        var (readMode, read) = OcpPalette.Read(file);
        Assert.Equal(mode, readMode);
        Assert.Equal(palette, read);
    }

    [Fact]
    public void PlusPalettesAndDamagedFilesAreRefused()
    {
        Assert.Throws<NotSupportedException>(() => OcpPalette.Write(
            DefaultPalettes.Create(MachineKind.Plus, ScreenMode.Mode1), ScreenMode.Mode1, true));
        var file = OcpPalette.Write(new Palette(MachineKind.Classic), ScreenMode.Mode1, false);
        Assert.Throws<InvalidDataException>(() => OcpPalette.Read(file.AsSpan(0, OcpPalette.Size - 1)));
        // Byte 0 set to 3 is refused, while the 1 set below reads.
        file[0] = 3;
        Assert.Throws<InvalidDataException>(() => OcpPalette.Read(file));
        // Gate array codes that repeat a colour read as that colour.
        file[0] = 1;
        file[3] = 0x50;
        Assert.Equal(HardwareColor.Classic(1), OcpPalette.Read(file).Palette[0]);
    }

    [Fact]
    public void BasicLineSetsThePensOfTheMode()
    {
        var palette = DefaultPalettes.Create(MachineKind.Classic, ScreenMode.Mode1);
        palette[3] = HardwareColor.Classic(15);

        // Mode 1 has four pens, so the line stops at INK 3 before the border.
        Assert.Equal("INK 0,0:INK 1,2:INK 2,26:INK 3,15:BORDER 1", BasicPaletteText.InkLine(palette, ScreenMode.Mode1));
        Assert.Throws<NotSupportedException>(() => BasicPaletteText.InkLine(
            DefaultPalettes.Create(MachineKind.Plus, ScreenMode.Mode1), ScreenMode.Mode1));
    }
}
