/*
 * Checks disc export. Drawn gives each page its own diagonal so that every screen file differs.
 * The theory writes a disc for each machine, layout and packing case, then compares the files read
 * back from the image with the names FileNames predicts, the space SpaceNeeded estimates and the
 * bytes each codec writes on its own. The fact checks the most pages that fit and the requests
 * that are refused.
 */
using TitanPaint.Core.Codecs;
using TitanPaint.Core.Hardware;
using TitanPaint.Core.Projects;

namespace TitanPaint.Core.Tests;

public class DiscExportTests
{
    /// <summary>
    /// Page p gets one pixel per column at row x × (p + 1), wrapped by the height, in an ink from 1
    /// to 3.
    /// </summary>
    private static Project Drawn(MachineKind machine, ScreenLayout layout)
    {
        var project = new Project(machine, ScreenFormat.Create(ScreenMode.Mode1, layout));
        for (int page = 0; page < Project.PageCount; page++)
        {
            var image = project.Pages[page].Image;
            for (int x = 0; x < image.Width; x++)
                image[x, x * (page + 1) % image.Height] = (byte)(1 + (x + page) % 3);
        }
        return project;
    }

    /// <summary>
    /// The names follow from the rows: "my pics!" becomes MYPICS; one page has no number, while
    /// several are numbered page plus one in ascending order; packed screens are SCP; a BIN appears
    /// for Overscan or an unpacked Plus screen; and only Classic gets a PAL, though every row asks
    /// for a palette.
    /// </summary>
    [Theory]
    [InlineData(MachineKind.Classic, ScreenLayout.Standard, false, new[] { 2 }, "MYPICS.BAS MYPICS.SCR MYPICS.PAL")]
    [InlineData(MachineKind.Classic, ScreenLayout.Standard, true, new[] { 5, 0, 5 }, "MYPICS.BAS MYPICS1.SCP MYPICS6.SCP MYPICS.PAL")]
    [InlineData(MachineKind.Classic, ScreenLayout.Overscan, false, new[] { 1, 3 }, "MYPICS.BAS MYPICS.BIN MYPICS2.SCR MYPICS4.SCR MYPICS.PAL")]
    [InlineData(MachineKind.Plus, ScreenLayout.Standard, false, new[] { 7, 0 }, "MYPICS.BAS MYPICS.BIN MYPICS1.SCR MYPICS8.SCR")]
    [InlineData(MachineKind.Plus, ScreenLayout.Standard, true, new[] { 4 }, "MYPICS.BAS MYPICS.SCP")]
    [InlineData(MachineKind.Plus, ScreenLayout.Overscan, false, new[] { 0 }, "MYPICS.BAS MYPICS.BIN MYPICS.SCR")]
    public void DiscHoldsTheFilesItPromises(MachineKind machine, ScreenLayout layout, bool packed, int[] pages, string names)
    {
        var project = Drawn(machine, layout);
        var format = project.Format;
        var options = new DiscOptions("my pics!", pages, IncludePalette: true, Compressed: packed);

        var result = DiscExport.Write(project, options);

        var files = DskImage.ReadFiles(result.Dsk);
        Assert.Equal(names.Split(' '), files.Select(f => f.FullName));
        // FileNames gives the same list from the format and options alone, without writing a disc.
        Assert.Equal(names.Split(' '), DiscExport.FileNames(format, options, machine));
        Assert.Equal(names.Split(' '), result.Files);
        Assert.Equal("RUN\"MYPICS", result.RunCommand);
        // The dialog's estimate, with the packed sizes it is given, is the space the files take.
        Assert.Equal(files.Sum(f => DskImage.SpaceFor(f.Content.Length)),
            DiscExport.SpaceNeeded(format, options, page => DiscExport.ScpSize(project, page), machine));
        var content = files.ToDictionary(f => f.FullName, f => f.Content);
        Assert.Equal(BasicProgram.File("MYPICS", result.Listing), content["MYPICS.BAS"]);
        // The listing's last line holds a GOTO only when more than one distinct page is shown, as
        // with 5, 0, 5.
        Assert.Equal(pages.Distinct().Count() > 1, result.Listing[^1].Contains("GOTO"));
        var screens = files.Where(f => f.Extension is "SCR" or "SCP").ToList();
        // Screen files come out in ascending page order with repeats dropped, so they pair with
        // the distinct pages sorted: 5, 0, 5 gives pages 0 and 5 as MYPICS1 and MYPICS6.
        foreach (var (file, page) in screens.Zip(pages.Distinct().Order()))
        {
            var image = project.Pages[page].Image;
            Assert.Equal(packed ? ScpFile.Write(image, format, project.Palette, file.Name).File
                : ScrFile.Write(image, format, true, file.Name), file.Content);
        }
        bool plus = machine == MachineKind.Plus;
        // The viewer is OverscanViewer for Overscan, given the palette only on a Plus, and
        // PlusViewer otherwise.
        if (content.TryGetValue("MYPICS.BIN", out var viewer))
            Assert.Equal(layout == ScreenLayout.Overscan ? OverscanViewer.File("MYPICS", format, plus ? project.Palette : null)
                : PlusViewer.File("MYPICS", format, project.Palette), viewer);
        if (content.TryGetValue("MYPICS.PAL", out var palette))
            Assert.Equal(OcpPalette.Write(project.Palette, format.Mode, true, "MYPICS"), palette);
    }

    [Fact]
    public void TheMostPagesFitAndMoreAreRefused()
    {
        var project = Drawn(MachineKind.Classic, ScreenLayout.Overscan);
        // A Classic Overscan project with its palette file takes at most 5 pages on the disc.
        int most = DiscExport.MaxPages(project.Format, includePalette: true);
        var pages = Enumerable.Range(0, most).ToList();

        Assert.Equal(5, most);
        Assert.Equal(most, DskImage.ReadFiles(DiscExport.Write(project, new DiscOptions("x", pages)).Dsk)
            .Count(f => f.Extension == "SCR"));
        // One page past the most, an empty list, and page 8 beyond the last page are each refused.
        Assert.Throws<ArgumentException>(() => DiscExport.Write(project, new DiscOptions("x", [.. pages, most])));
        Assert.Throws<ArgumentException>(() => DiscExport.Write(project, new DiscOptions("x", [])));
        Assert.Throws<ArgumentOutOfRangeException>(() => DiscExport.Write(
            Drawn(MachineKind.Classic, ScreenLayout.Standard), new DiscOptions("x", [8])));
    }
}
