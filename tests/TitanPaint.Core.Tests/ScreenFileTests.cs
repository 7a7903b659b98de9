/*
 * Round-trips screen dumps through ScrFile with and without the 128-byte AMSDOS header. Each
 * pixel's address from the format must be the byte the dump changes. A zero-filled dump reads as a
 * blank headerless screen, and a dump one byte short is refused.
 */
using TitanPaint.Core.Codecs;
using TitanPaint.Core.Hardware;
using TitanPaint.Core.Imaging;

namespace TitanPaint.Core.Tests;

public class ScreenFileTests
{
    [Theory]
    [InlineData(ScreenLayout.Standard, true)]
    [InlineData(ScreenLayout.Standard, false)]
    [InlineData(ScreenLayout.Overscan, true)]
    [InlineData(ScreenLayout.Overscan, false)]
    public void ExportedScreenImportsTheSame(ScreenLayout layout, bool withHeader)
    {
        var format = ScreenFormat.Create(ScreenMode.Mode0, layout);
        var image = new IndexedImage(format.Width, format.Height, format.InkCount);
        for (int y = 0; y < image.Height; y++)
            for (int x = 0; x < image.Width; x++)
                image[x, y] = (byte)((x * 7 + y * 3 + x * y) % 16);

        // The name comes back in the header as "MYPIC", upper case without the space.
        var file = ScrFile.Write(image, format, withHeader, "my pic");

        Assert.Equal(format.MemorySize + (withHeader ? 128 : 0), file.Length);
        var header = AmsdosHeader.TryParse(file);
        if (withHeader)
            Assert.Equal(("MYPIC", "SCR", format.MemoryBase, format.MemorySize),
                (header!.Name, header.Extension, header.LoadAddress, header.Length));
        else
            Assert.Null(header);
        // Read is given the same bytes in both cases, so it must detect the header by itself.
        Assert.True(ScrFile.Read(file, format).ContentEquals(image));
    }

    // The status line's address; the pixel's byte sits there in the screen dump.
    [Theory]
    [InlineData(ScreenLayout.Standard, ScreenMode.Mode1, 0, 0, 0xC000)]
    [InlineData(ScreenLayout.Standard, ScreenMode.Mode1, 5, 0, 0xC001)]
    [InlineData(ScreenLayout.Standard, ScreenMode.Mode0, 0, 1, 0xC800)]
    [InlineData(ScreenLayout.Standard, ScreenMode.Mode2, 24, 9, 0xC853)]
    [InlineData(ScreenLayout.Overscan, ScreenMode.Mode1, 0, 175, 0x3FE0)]
    [InlineData(ScreenLayout.Overscan, ScreenMode.Mode1, 0, 176, 0x4000 + 0x40)]
    [InlineData(ScreenLayout.Overscan, ScreenMode.Mode1, 383, 271, 0x7CBF)]
    public void PixelAddressIsWhereTheDumpHoldsIt(ScreenLayout layout, ScreenMode mode, int x, int y, int address)
    {
        var format = ScreenFormat.Create(mode, layout);
        var image = new IndexedImage(format.Width, format.Height, format.InkCount);
        image[x, y] = 1;

        Assert.Equal(address, format.AddressOfPixel(x, y));
        var dump = ScrFile.Write(image, format, false);
        // Only one pixel has a nonzero ink, so the first nonzero byte of the dump is its byte.
        Assert.Equal(address - format.MemoryBase, Array.FindIndex(dump, b => b != 0));
    }

    [Fact]
    public void ZerosAreNoHeaderAndAShortDumpIsRefused()
    {
        var format = ScreenFormat.Standard(ScreenMode.Mode1);
        // 0x4000 zero bytes hold no valid header, so they read as a whole blank screen.
        Assert.True(ScrFile.Read(new byte[format.MemorySize], format).ContentEquals(
            new IndexedImage(format.Width, format.Height, format.InkCount)));
        Assert.Throws<ArgumentException>(() => ScrFile.Read(new byte[format.MemorySize - 1], format));
    }
}
