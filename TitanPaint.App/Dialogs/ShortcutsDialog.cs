/*
 * Shows a fixed, localised table of shortcuts as key badges beside their action text, laid out as
 * one or two key/action pairs in a five-column grid. Each badge and label is created once and kept
 * in parallel arrays; Arrange only reassigns their rows and columns, and runs again when resizing
 * the body crosses the width that two pairs need.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using TitanPaint.App.Services;

namespace TitanPaint.App.Dialogs;

/// <summary>
/// Complete registry of keyboard shortcuts, localised.
/// </summary>
public sealed class ShortcutsDialog : DialogBase
{
    /// <summary>
    /// Width of the spacer column between the two pairs; it also enters the two-column width test.
    /// </summary>
    private const double ColumnGap = 28;
    private const double ActionMinWidth = 170;
    /// <summary>
    /// keys[i] and actions[i] belong to the same shortcut and always share a row.
    /// </summary>
    private readonly Border[] keys;
    private readonly TextBlock[] actions;
    /// <summary>
    /// Null until the first Arrange, so that first call always lays the grid out; afterwards
    /// repeated SizeChanged events with the same outcome return early.
    /// </summary>
    private bool? arrangedInTwo;
    private readonly Grid grid = new();

    public ShortcutsDialog(Window owner) : base(owner, Loc.Get("Shortcuts.Title"))
    {
        // Keys are written with the French "Maj+" for Shift and swapped for English below; the
        // flip entry keeps only the last word of the vertical-flip name so it reads after a slash.
        var rows = new[]
        {
            ("1 … 8", Loc.Get("Shortcuts.Pages")),
            (Loc.Get("Shortcuts.BatchKeys"), Loc.Get("Shortcuts.Batch")),
            (Loc.Get("Key.Escape"), Loc.Get("Page.SelectNone")),
            ("D", Loc.Get("Tool.Pencil")),
            ("C", Loc.Get("Tool.Freehand")),
            ("A", Loc.Get("Tool.Spray")),
            ("L", Loc.Get("Tool.Line")),
            ("R  /  Maj+R", Loc.Get("Tool.Rectangle") + " / " + Loc.Get("Tool.RectangleFilled")),
            ("E  /  Maj+E", Loc.Get("Tool.Ellipse") + " / " + Loc.Get("Tool.EllipseFilled")),
            ("F", Loc.Get("Tool.Fill")),
            ("I", Loc.Get("Tool.Pipette")),
            ("P", Loc.Get("Tool.Pixel")),
            ("B", Loc.Get("Tool.BrushCut")),
            ("Maj+B", Loc.Get("Tool.BrushLasso")),
            ("H  /  V", Loc.Get("Tool.FlipH") + " / " + Loc.Get("Tool.FlipV").Split(' ').Last()),
            ("T", Loc.Get("Tool.BrushRotate")),
            ("Z", Loc.Get("Tool.BrushScale")),
            ("K", Loc.Get("Tool.ClearScreen")),
            ("G", Loc.Get("Tool.Grid")),
            ("M", Loc.Get("Tool.Animation")),
            ("Maj+M", Loc.Get("Tool.Tile")),
            ("Maj+T", Loc.Get("Tool.Text")),
            ("Maj+D", Loc.Get("Tool.Recolor")),
            ("Maj+P", Loc.Get("Tool.Dither")),
            ("←  /  →  /  " + (Loc.Language == "fr" ? "Entrée" : "Enter"), Loc.Get("Shortcuts.Anim")),
            (", / " + Loc.Get("Shortcuts.MiddleButton"), Loc.Get("Shortcuts.Pick")),
            ("X", Loc.Get("Menu.Palette.Swap")),
            ("Ctrl+Z  /  U", Loc.Get("Menu.Edit.Undo")),
            ("Ctrl+Y  /  Maj+U", Loc.Get("Menu.Edit.Redo")),
            ("+  /  −  /  " + Loc.Get("Shortcuts.Wheel"), Loc.Get("Shortcuts.Zoom")),
            ("Ctrl+0", Loc.Get("Menu.View.ZoomFit")),
            (Loc.Get("Shortcuts.Space"), Loc.Get("Shortcuts.Pan")),
            ("Ctrl+N", Loc.Get("Menu.File.New")),
            ("Ctrl+O", Loc.Get("Menu.File.Open")),
            ("Ctrl+A", Loc.Get("Copy.ToBrush")),
            ("Ctrl+S  /  Ctrl+Maj+S", Loc.Get("Menu.File.Save") + " / " + Loc.Get("Menu.File.SaveAs")),
            ("Ctrl+I", Loc.Get("Menu.File.Import")),
            ("Ctrl+E", Loc.Get("Menu.File.ExportPngReal")),
            ("Ctrl+D", Loc.Get("Menu.File.ExportDsk").TrimEnd('…')),
        };
        if (Loc.Language == "en")
            rows = rows.Select(r => (r.Item1.Replace("Maj+", "Shift+"), r.Item2)).ToArray();

        // The columns are key, action, gap, key, action; the second pair is used only in
        // two-column mode.
        foreach (var width in new[] { GridLength.Auto, new GridLength(1, GridUnitType.Star), new GridLength(ColumnGap),
            GridLength.Auto, new GridLength(1, GridUnitType.Star) })
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = width });
        grid.ColumnDefinitions[1].MinWidth = grid.ColumnDefinitions[4].MinWidth = ActionMinWidth;
        // One row per shortcut covers the single-column layout; in two-column mode the lower rows
        // are simply left empty.
        for (var i = 0; i < rows.Length; i++)
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        keys = new Border[rows.Length];
        actions = new TextBlock[rows.Length];
        for (var i = 0; i < rows.Length; i++)
        {
            var key = new Border
            {
                Background = (Brush)FindResource("Brush.Control"),
                CornerRadius = new CornerRadius(5),
                Padding = new Thickness(8, 2, 8, 3),
                Margin = new Thickness(0, 3, 12, 3),
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Center,
                Child = new TextBlock { Text = rows[i].Item1, FontFamily = (FontFamily)FindResource("Font.Mono"), FontSize = 12 },
            };
            var action = new TextBlock { Text = rows[i].Item2, VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap };
            keys[i] = key;
            actions[i] = action;
            grid.Children.Add(key);
            grid.Children.Add(action);
        }
        // Starts in two columns before any size is known; the first SizeChanged corrects it if the
        // body is too narrow.
        Arrange(true);
        Body.Children.Add(grid);
        Body.SizeChanged += (_, _) =>
        {
            // The widest measured badge sets the test: with a widest badge of 90, two columns need
            // 2 × (90 + 170) + 28 = 548 units.
            var keyWidth = keys.Max(k => k.DesiredSize.Width);
            Arrange(Body.ActualWidth >= 2 * (keyWidth + ActionMinWidth) + ColumnGap);
        };
        AddButton(Loc.Get("Common.Close"), accept: true, isDefault: true, isCancel: true);
        MakeResizable(460, 320);
    }

    private void Arrange(bool twoColumns)
    {
        if (arrangedInTwo == twoColumns) return;
        arrangedInTwo = twoColumns;
        // The left pair gets the first half, rounded up: with 39 shortcuts, rows is 20, so items 0
        // to 19 fill column 0 and items 20 to 38 go to column 3 on rows 0 to 18 through i % 20.
        var rows = twoColumns ? (keys.Length + 1) / 2 : keys.Length;
        for (var i = 0; i < keys.Length; i++)
        {
            var row = i % rows;
            var column = i < rows ? 0 : 3;
            Grid.SetRow(keys[i], row);
            Grid.SetRow(actions[i], row);
            Grid.SetColumn(keys[i], column);
            Grid.SetColumn(actions[i], column + 1);
        }
        // In one column the gap and second action column drop to zero width, and MinWidth must
        // drop as well or the empty column would still reserve 170.
        grid.ColumnDefinitions[2].Width = new GridLength(twoColumns ? ColumnGap : 0);
        grid.ColumnDefinitions[4].Width = twoColumns ? new GridLength(1, GridUnitType.Star) : new GridLength(0);
        grid.ColumnDefinitions[4].MinWidth = twoColumns ? ActionMinWidth : 0;
    }
}
