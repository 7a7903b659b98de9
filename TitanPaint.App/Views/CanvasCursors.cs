using System.Windows.Input;
using System.Windows.Media;

namespace TitanPaint.App.Views;

/// <summary>
/// The pointers the canvas can show: the one chosen in View > Cursor, and the retouch brushes'
/// own. Each choice is named in the interface by the string "Cursor." + its name.
/// </summary>
public static class CanvasCursors
{
    /// <summary>The choices, the settings' default "System" first.</summary>
    private static readonly (string Name, Cursor Cursor)[] Choices =
        [("System", Cursors.Arrow), ("Cross", Cursors.Cross), ("Pen", Cursors.Pen)];

    public static IEnumerable<string> Names => Choices.Select(c => c.Name);

    /// <summary>The cursor of that name; an unknown name gives the system arrow.</summary>
    public static Cursor Get(string name)
        => Choices.FirstOrDefault(c => c.Name == name).Cursor ?? Cursors.Arrow;

    /// <summary>The stock cursors have no picture of their own to show in the menu.</summary>
    public static ImageSource? Preview(string name) => null;

    // The retouch brushes mark their area with the hover rectangle, so a cross is enough.
    public static Cursor Sponge => Cursors.Cross;

    public static Cursor Shade => Cursors.Cross;

    public static Cursor Darken => Cursors.Cross;
}
