/*
 * Checks that a new project takes the firmware palette of its machine and mode and has every page
 * blank. The theory compares the levels of ink 0, ink 1 and the border, the page count, and each
 * page's size and ink count. The fact checks that sprites need a Plus and that a palette of
 * another machine is refused.
 */
using TitanPaint.Core.Hardware;
using TitanPaint.Core.Projects;

namespace TitanPaint.Core.Tests;

public class NewProjectTests
{
    // Ink 1 and the border as the firmware sets them: classic levels 0-2, Plus levels 0/8/15.
    [Theory]
    [InlineData(MachineKind.Classic, ScreenMode.Mode1, ScreenLayout.Standard, 320, 200, 4, "0,0,2", "0,0,1")]
    [InlineData(MachineKind.Plus, ScreenMode.Mode2, ScreenLayout.Overscan, 768, 272, 2, "15,15,15", "0,0,8")]
    [InlineData(MachineKind.Plus, ScreenMode.Mode1, ScreenLayout.Sprites, 320, 200, 16, "15,15,8", "0,0,8")]
    public void NewProjectHasTheFirmwarePaletteAndEightBlankPages(MachineKind machine, ScreenMode mode,
        ScreenLayout layout, int width, int height, int inks, string ink1, string border)
    {
        var project = new Project(machine, ScreenFormat.Create(mode, layout));

        static string Levels(HardwareColor c) => $"{c.Red},{c.Green},{c.Blue}";
        Assert.Equal(machine, project.Palette.Machine);
        Assert.Equal("0,0,0", Levels(project.Palette[0]));
        Assert.Equal(ink1, Levels(project.Palette[1]));
        Assert.Equal(border, Levels(project.Palette.Border));
        Assert.Equal(Project.PageCount, project.Pages.Count);
        Assert.All(project.Pages, page =>
        {
            // Sprites keep 16 inks even in mode 1, where a screen page has 4.
            Assert.Equal((width, height, inks), (page.Image.Width, page.Image.Height, page.Image.InkCount));
            Assert.All(page.Image.Pixels.ToArray(), pixel => Assert.Equal(0, pixel));
        });
    }

    [Fact]
    public void SpritesNeedAPlusAndThePaletteItsMachine()
    {
        // A Classic cannot take sprites, and a palette must belong to the project's machine.
        Assert.Throws<ArgumentException>(() => new Project(MachineKind.Classic, ScreenFormat.Sprites(ScreenMode.Mode0)));
        Assert.Throws<ArgumentException>(() => new Project(MachineKind.Classic, ScreenFormat.Standard(ScreenMode.Mode0),
            new Palette(MachineKind.Plus)));
    }
}
