/*
 * Checks that the SCP writer builds an AMSDOS-headed program whose code ends exactly at
 * ScpFile.Top. The program carries the inks' firmware numbers and the border just ahead of the
 * packed screen, and that packed stream decompresses back to the plain screen dump. Overscan and
 * sprite layouts are refused by both Unsupported and Write.
 */
using TitanPaint.Core.Codecs;
using TitanPaint.Core.Hardware;
using TitanPaint.Core.Projects;

namespace TitanPaint.Core.Tests;

public class ScpFileTests
{
    [Theory]
    [InlineData(MachineKind.Classic)]
    [InlineData(MachineKind.Plus)]
    public void PackedScreenUnpacksToTheDumpAndTheRoutineEndsAtTop(MachineKind machine)
    {
        var project = new Project(machine, ScreenFormat.Standard(ScreenMode.Mode1));
        var image = project.ActivePage.Image;
        // A fixed seed keeps the noise, and so the packed bytes searched for below, the same on
        // every run.
        var random = new Random(4);
        // Noise makes literals longer than one token holds, the blank rest copies longer than one.
        for (int y = 0; y < 40; y++)
            for (int x = 0; x < image.Width; x++)
                image[x, y] = (byte)random.Next(4);
        // Both colours must come out as firmware number 24 in the inks check below, which expects
        // the same bytes for either machine.
        project.Palette[2] = machine == MachineKind.Plus ? HardwareColor.Plus(15, 15, 0) : HardwareColor.Classic(24);
        Assert.Null(ScpFile.Unsupported(project));

        // The header's name, extension and addresses are checked next against the result's
        // Address.
        var result = ScpFile.Write(image, project.Format, project.Palette, "PIC");

        var code = result.File[AmsdosHeader.Size..];
        // The code is placed so that its last byte sits just below Top.
        Assert.Equal(ScpFile.Top, result.Address + code.Length);
        // Load and entry addresses are both Address, so running the file starts at the code's
        // first byte.
        Assert.Equal(("PIC", "SCP", result.Address, result.Address),
            AmsdosHeader.TryParse(result.File) is { } h ? (h.Name, h.Extension, h.LoadAddress, h.EntryAddress) : default);
        // Only the Plus palette makes the routine wait for a key.
        Assert.Equal(machine == MachineKind.Plus, ScpFile.WaitsForKey(project.Palette));
        // The screen is compressed again here so its bytes can be found inside the code and
        // measured against CompressedSize.
        var packed = ScpFile.Compress(ScreenCodec.Encode(image, project.Format));
        Assert.Equal(packed.Length, result.CompressedSize);
        // The packed form holds the headerless memory dump, not the pixel image.
        Assert.Equal(ScrFile.Write(image, project.Format, false), ScpFile.Decompress(packed));
        // The inks' firmware numbers and the border, then the packed data.
        int at = code.AsSpan().IndexOf(packed);
        // Four Mode 1 inks and then the border; ink 2 is the 24 set above.
        byte[] inks = [0, 2, 24, 6, 1];
        Assert.Equal(inks, code[(at - 5)..at]);
        // ld hl,data ; ld de,&C000: the routine unpacks from where the data lies.
        int data = result.Address + at;
        // Z80 ld hl,nn is 0x21 and ld de,nn is 0x11, each followed by a little-endian operand, so
        // the data address is split low byte then high byte.
        Assert.True(code.AsSpan().IndexOf((byte[])[0x21, (byte)data, (byte)(data >> 8), 0x11, 0x00, 0xC0]) > 0);
    }

    [Theory]
    [InlineData(MachineKind.Classic, ScreenLayout.Overscan, "Scp.StandardOnly")]
    [InlineData(MachineKind.Plus, ScreenLayout.Sprites, "Sprites.ScreensOnly")]
    public void OverscanAndSpritesAreRefused(MachineKind machine, ScreenLayout layout, string reason)
    {
        var project = new Project(machine, ScreenFormat.Create(ScreenMode.Mode0, layout));

        // Unsupported gives the reason key, and Write refuses the same project with
        // ArgumentException.
        Assert.Equal(reason, ScpFile.Unsupported(project));
        Assert.Throws<ArgumentException>(() => ScpFile.Write(project.ActivePage.Image, project.Format, project.Palette));
    }
}
