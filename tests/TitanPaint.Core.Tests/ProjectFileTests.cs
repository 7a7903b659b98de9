/*
 * Checks the project file codec TtpFile. A project with drawn pages, a changed ink and border, and
 * page 5 active must read back identical. A header with a wrong magic, a newer version, or an
 * invalid machine, mode or layout byte is refused. So are a file with no INFO chunk, every
 * truncated prefix, and a chunk length larger than the file.
 */
using TitanPaint.Core.Codecs;
using TitanPaint.Core.Hardware;
using TitanPaint.Core.Projects;

namespace TitanPaint.Core.Tests;

public class ProjectFileTests
{
    [Theory]
    [InlineData(MachineKind.Classic, ScreenMode.Mode1, ScreenLayout.Standard)]
    [InlineData(MachineKind.Plus, ScreenMode.Mode0, ScreenLayout.Sprites)]
    public void SavedProjectOpensTheSame(MachineKind machine, ScreenMode mode, ScreenLayout layout)
    {
        var project = new Project(machine, ScreenFormat.Create(mode, layout));
        for (int page = 0; page < Project.PageCount; page++)
        {
            var image = project.Pages[page].Image;
            // Pixels go in every third column, at a row shifted by 7 per page, so the pages
            // differ.
            for (int x = 0; x < image.Width; x += 3)
                image[x, (x + page * 7) % image.Height] = (byte)((x + page) % image.InkCount);
        }
        project.Palette[1] = machine == MachineKind.Plus ? HardwareColor.Plus(10, 3, 5) : HardwareColor.Classic(15);
        project.Palette.Border = project.Palette[1];
        project.ActivePageIndex = 5;

        var read = TtpFile.Read(TtpFile.Write(project));

        Assert.Equal(machine, read.Machine);
        Assert.Equal(project.Format, read.Format);
        Assert.Equal(project.Palette, read.Palette);
        Assert.Equal(5, read.ActivePageIndex);
        for (int page = 0; page < Project.PageCount; page++)
            Assert.True(read.Pages[page].Image.ContentEquals(project.Pages[page].Image));
    }

    // Offsets: the magic, the version word, then INFO's machine, mode and layout bytes.
    [Theory]
    [InlineData(0, (int)'X')]
    [InlineData(4, TtpFile.Version + 1)]
    [InlineData(15, 3)]
    [InlineData(16, 3)]
    [InlineData(16, (int)ScreenLayout.Sprites)]
    public void DamagedHeaderIsRefused(int offset, int value)
    {
        var file = TtpFile.Write(new Project(MachineKind.Classic, ScreenFormat.Standard(ScreenMode.Mode1)));
        // The INFO bytes follow the 4-byte magic, 2-byte version, 4-byte chunk name and 4-byte
        // length, at 14, 15 and 16; Sprites in byte 16 is refused for a Classic file.
        file[offset] = (byte)value;

        Assert.Throws<InvalidDataException>(() => TtpFile.Read(file));
    }

    [Fact]
    public void TruncatedOrHeaderlessFileIsRefused()
    {
        // A magic, version 2 and an END chunk alone, with no INFO, are refused.
        Assert.Throws<InvalidDataException>(() => TtpFile.Read([.. "TTP\x1A"u8, 2, 0, .. "END "u8, 0, 0, 0, 0]));

        var file = TtpFile.Write(new Project(MachineKind.Plus, ScreenFormat.Overscan(ScreenMode.Mode2)));

        // Every prefix shorter than the whole file is refused.
        for (int length = 0; length < file.Length; length++)
            Assert.Throws<InvalidDataException>(() => TtpFile.Read(file.AsSpan(0, length)));
        // A chunk (here INFO) claiming more than the file holds, by any length.
        foreach (uint claimed in new[] { 0x7FFFFFFFu, 0xFFFFFFFFu })
        {
            // Offset 10 is INFO's length, after the 4-byte magic, the version word and the chunk
            // name; both values, one at the signed limit, must be refused with
            // InvalidDataException.
            BitConverter.TryWriteBytes(file.AsSpan(10), claimed);
            Assert.Throws<InvalidDataException>(() => TtpFile.Read(file));
        }
    }
}
