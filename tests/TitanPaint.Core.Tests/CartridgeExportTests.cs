/*
 * Checks cartridge export for Plus projects. The theory draws distinct diagonals on pages 1 and 4
 * and writes a cartridge asking for pages 4, 1, 4. It then splits the image back into banks with
 * ReadBanks and compares them with the generated program and the encoded screens. The fact checks
 * that a Classic machine, a sprite layout and an empty page list are each refused.
 */
using TitanPaint.Core.Codecs;
using TitanPaint.Core.Hardware;
using TitanPaint.Core.Projects;

namespace TitanPaint.Core.Tests;

public class CartridgeExportTests
{
    [Theory]
    [InlineData(ScreenLayout.Standard, 1)]
    [InlineData(ScreenLayout.Overscan, 2)]
    public void CartridgeHoldsTheProgramAndEachScreen(ScreenLayout layout, int banksPerScreen)
    {
        var project = new Project(MachineKind.Plus, ScreenFormat.Create(ScreenMode.Mode0, layout));
        foreach (int page in new[] { 1, 4 })
        {
            var image = project.Pages[page].Image;
            for (int x = 0; x < image.Width; x++)
                image[x, (x * page) % image.Height] = (byte)(x % 16);
        }

        // Page 4 is asked for twice but stored once, so the result lists pages 4 and 1 and the
        // program is built for 2 screens.
        var result = CartridgeExport.Write(project, [4, 1, 4]);

        var banks = CartridgeExport.ReadBanks(result.Cpr);
        // One bank for the program plus the banks each screen needs: 1 + 2 × 1 = 3 for Standard, 1
        // + 2 × 2 = 5 for Overscan.
        Assert.Equal(1 + 2 * banksPerScreen, banks.Count);
        Assert.Equal(banks.Count, result.Banks);
        Assert.Equal([4, 1], result.Pages);
        Assert.All(banks, bank => Assert.Equal(CartridgeExport.BankSize, bank.Length));
        var program = CartridgeExport.Program(project.Format, project.Palette, 2);
        Assert.Equal(program, banks[0][..program.Length]);
        // Bank 0 runs from &0000: di, ld sp, im 1, jp start, and ei ; ret at the interrupt vector.
        Assert.Equal([0xF3, 0x31, 0xF0, 0xBF, 0xED, 0x56, 0xC3, 0x3A, 0x00], banks[0][..9]);
        Assert.Equal([0xFB, 0xC9], banks[0][0x38..0x3A]);
        // The screens fill banks 1 onward end to end, in first-asked order, 4 before 1.
        byte[] screens = [.. ScreenCodec.Encode(project.Pages[4].Image, project.Format),
            .. ScreenCodec.Encode(project.Pages[1].Image, project.Format)];
        Assert.Equal(screens, banks.Skip(1).SelectMany(bank => bank));
    }

    [Fact]
    public void ClassicSpritesAndNoPageAreRefused()
    {
        var classic = new Project(MachineKind.Classic, ScreenFormat.Standard(ScreenMode.Mode0));
        var sprites = new Project(MachineKind.Plus, ScreenFormat.Sprites(ScreenMode.Mode0));

        // Unsupported names the reason as a message key, and Write throws for the same projects.
        Assert.Equal("Cartridge.PlusOnly", CartridgeExport.Unsupported(classic));
        Assert.Throws<NotSupportedException>(() => CartridgeExport.Write(classic, [0]));
        Assert.Equal("Sprites.ScreensOnly", CartridgeExport.Unsupported(sprites));
        Assert.Throws<NotSupportedException>(() => CartridgeExport.Write(sprites, [0]));
        Assert.Throws<ArgumentException>(() => CartridgeExport.Write(
            new Project(MachineKind.Plus, ScreenFormat.Standard(ScreenMode.Mode0)), []));
    }
}
