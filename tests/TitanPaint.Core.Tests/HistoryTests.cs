/*
 * Checks ProjectHistory, which keeps undo and redo entries per page for pixel edits, palette
 * changes and ink moves. The helpers show the order of calls the history needs: snapshot before
 * and after an edit, and record a colour change before assigning it. For an ink move,
 * Project.MoveInk renumbers the pixels, its map goes to Renumber so that stored entries use the
 * new numbers, and only then is the move recorded. Undo and Redo return null when there is nothing
 * left, and the ink map for a move.
 */
using TitanPaint.Core.Hardware;
using TitanPaint.Core.Projects;

namespace TitanPaint.Core.Tests;

public class HistoryTests
{
    /// <summary>
    /// The snapshots taken on each side of the change are what Undo and Redo later restore.
    /// </summary>
    private static void Edit(Project project, ProjectHistory history, int page, int x, byte ink)
    {
        var image = project.Pages[page].Image;
        var before = image.Snapshot();
        image[x, 0] = ink;
        history.RecordPageEdit(page, before, image.Snapshot());
    }

    /// <summary>
    /// The old colour is read before the palette is changed, so the entry holds both.
    /// </summary>
    private static void Colour(Project project, ProjectHistory history, int page, int pen, HardwareColor colour)
    {
        history.RecordColours(page, [(pen, project.Palette[pen], colour)]);
        project.Palette[pen] = colour;
    }

    private static byte[] Move(Project project, ProjectHistory history, int from, int to)
    {
        var map = project.MoveInk(from, to);
        history.Renumber(map);
        history.RecordInkMove(project.ActivePageIndex, from, to);
        return map;
    }

    [Fact]
    public void InkMoveAndEditsUndoAndRedoInOrder()
    {
        var project = new Project(MachineKind.Classic, ScreenFormat.Standard(ScreenMode.Mode0));
        var history = new ProjectHistory();
        var image = project.ActivePage.Image;
        var start = project.Palette.Clone();
        Edit(project, history, 0, 0, 2);
        Colour(project, history, 0, 2, HardwareColor.Classic(20));
        // Page 3 is changed with no history entry, so only the move renumbers it.
        project.Pages[3].Image[7, 7] = 2;

        var map = Move(project, history, 2, 5);

        // Moving ink 2 to 5 sends 2 to 5 and pulls 3, 4 and 5 down to 2, 3 and 4, so both drawn
        // pixels of ink 2 become 5.
        Assert.Equal([0, 1, 5, 2, 3, 4, 6], map[..7]);
        Assert.Equal((5, 5), (image[0, 0], project.Pages[3].Image[7, 7]));
        Assert.Equal((HardwareColor.Classic(20), start[3]), (project.Palette[5], project.Palette[2]));
        var moved = project.Palette.Clone();

        // Undoing the move gives the inverse map: 5 back to 2, and 2, 3, 4 up to 3, 4, 5.
        Assert.Equal([0, 1, 3, 4, 5, 2, 6], history.Undo(project)![..7]);
        Assert.Equal((2, HardwareColor.Classic(20)), (image[0, 0], project.Palette[2]));
        // An empty, non-null array means the colour change was undone with no renumbering.
        Assert.Empty(history.Undo(project)!);
        Assert.Equal(start, project.Palette);
        history.Undo(project);
        Assert.Equal(0, image[0, 0]);
        Assert.Null(history.Undo(project));

        history.Redo(project);
        history.Redo(project);
        Assert.Equal(map, history.Redo(project));
        Assert.Null(history.Redo(project));
        Assert.Equal(moved, project.Palette);
        Assert.Equal(5, image[0, 0]);
    }

    [Fact]
    public void InkMoveRenumbersTheEntriesOfOtherPages()
    {
        var project = new Project(MachineKind.Plus, ScreenFormat.Standard(ScreenMode.Mode1));
        var history = new ProjectHistory();
        var pink = HardwareColor.Plus(15, 8, 8);
        var border = project.Palette.Border;
        Edit(project, history, 1, 1, 2);
        history.RecordColours(2, [(2, project.Palette[2], pink), (16, border, pink)]);
        project.Palette[2] = project.Palette.Border = pink;

        // Ink 2 becomes 0, ink 0 becomes 1.
        Move(project, history, 2, 0);

        // The edit on page 1 was renumbered by the move, so its old ink 0 now reads 1 and its new
        // ink 2 reads 0.
        history.Undo(project, 1);
        Assert.Equal(1, project.Pages[1].Image[1, 0]);
        history.Redo(project, 1);
        Assert.Equal(0, project.Pages[1].Image[1, 0]);
        // The colour entry moved from pen 2 to pen 0, so undoing it puts white back on pen 0,
        // while the border entry, 16, is restored as it was.
        history.Undo(project, 2);
        Assert.Equal(HardwareColor.Plus(15, 15, 15), project.Palette[0]);
        Assert.Equal(border, project.Palette.Border);
    }

    [Fact]
    public void OnlyRealChangesAreKeptAndTheOldestGoFirst()
    {
        var project = new Project(MachineKind.Classic, ScreenFormat.Standard(ScreenMode.Mode1));
        // Page 0 keeps only two undo entries here, so its third real edit drops the oldest.
        var history = new ProjectHistory(capacity: 2);
        Edit(project, history, 0, 0, 1);
        Edit(project, history, 1, 0, 1);
        history.Undo(project, 0);
        history.Undo(project, 1);

        // Nothing changed: no entry, and the redo list stays.
        Edit(project, history, 0, 0, 0);
        history.RecordColours(0, [(1, project.Palette[1], project.Palette[1])]);
        history.RecordInkMove(0, 3, 3);
        Assert.False(history.CanUndo(0));
        Assert.True(history.CanRedo(0));
        // A real edit clears its own page's redo list only.
        Edit(project, history, 0, 1, 3);
        Assert.False(history.CanRedo(0));
        Assert.True(history.CanRedo(1));

        Edit(project, history, 0, 2, 3);
        Edit(project, history, 0, 3, 3);
        // Two undos reach back to the edit at x = 2; the one at x = 1 was dropped, so its 3 stays.
        history.Undo(project, 0);
        history.Undo(project, 0);
        Assert.Null(history.Undo(project, 0));
        Assert.Equal(3, project.ActivePage.Image[1, 0]);
    }

    [Fact]
    public void SpriteInkZeroStaysAndAMoveInPlaceChangesNothing()
    {
        var project = new Project(MachineKind.Plus, ScreenFormat.Sprites(ScreenMode.Mode0));
        project.ActivePage.Image[0, 0] = 3;

        // Sprite ink 0 can be neither moved nor displaced.
        Assert.Throws<ArgumentException>(() => project.MoveInk(0, 3));
        Assert.Throws<ArgumentException>(() => project.MoveInk(3, 0));
        // A move in place returns the identity map over all 16 inks and leaves the pixel alone.
        Assert.Equal(Enumerable.Range(0, 16).Select(i => (byte)i), project.MoveInk(3, 3));
        Assert.Equal(3, project.ActivePage.Image[0, 0]);
    }
}
