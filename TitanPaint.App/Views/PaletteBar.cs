/*
 * Shows the palette as a row of swatches built from the view model, with the draw-color stack, the
 * border swatch and the mode buttons. Attach hooks the bar to the view model. Before that, every
 * update method returns early. Project, palette and language changes call Rebuild, which recreates
 * the swatches. Ink-selection changes only repaint rings, tags, the stack and the recolor glyph.
 * Swatch gestures share the fields dragFrom, dragTarget, dragStart and dragging. A press captures
 * the mouse and a move past 5 units starts a drag. On release the bar either calls MoveInk or
 * treats the gesture as a plain click, and CancelDrag resets all of this state.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using TitanPaint.App.Rendering;
using TitanPaint.App.Services;
using TitanPaint.App.ViewModels;
using TitanPaint.Core.Hardware;

namespace TitanPaint.App.Views;

/// <summary>The strip under the canvas. It holds the palette's inks in one row
/// (sprite ink 0 is transparent), the stack of the draw color with the
/// secondary color behind it, the page's border swatch, and the mode buttons.
/// A left click on a swatch selects the primary ink, a right click the
/// secondary one, and a double click asks for the color editor. Dragging a
/// swatch reorders the palette.</summary>
public sealed class PaletteBar : Grid
{
    /// <summary>
    /// The swatches sit here in ink order, so strip child i, swatches[i] and tagRow child i all
    /// belong to ink i.
    /// </summary>
    private readonly StackPanel strip = new() { Orientation = Orientation.Horizontal };
    private readonly StackPanel tagRow = new() { Orientation = Orientation.Horizontal, Margin = new Thickness(3, 3, 3, 0) };
    /// <summary>
    /// Mirrors the strip's children so the selection and drag code can reach a swatch by its ink
    /// number and read its rings at child indices 2 and 3.
    /// </summary>
    private readonly List<Grid> swatches = [];
    // The draw-color stack: the secondary behind the primary.
    private readonly Border frontInk = new() { Width = 30, Height = 30, CornerRadius = new CornerRadius(5), BorderThickness = new Thickness(2) };
    private readonly Border backInk = new() { Width = 30, Height = 30, CornerRadius = new CornerRadius(5), BorderThickness = new Thickness(2) };
    /// <summary>
    /// The thick 8-unit border carries the palette's border color, set in Rebuild, around a
    /// backdrop-colored center.
    /// </summary>
    private readonly Border borderSwatch = new() { Width = 52, Height = RowHeight, CornerRadius = new CornerRadius(5), BorderThickness = new Thickness(8) };
    /// <summary>
    /// A diagonal from bottom-left to top-right across the 52 by 44 border swatch. It is not
    /// hit-testable, so clicks on it still reach the swatch underneath.
    /// </summary>
    private readonly Line borderOff = new()
    {
        Stroke = new SolidColorBrush(Color.FromRgb(0xE5, 0x2B, 0x2B)),
        StrokeThickness = 3,
        StrokeStartLineCap = PenLineCap.Round,
        StrokeEndLineCap = PenLineCap.Round,
        X1 = 5,
        Y1 = 39,
        X2 = 47,
        Y2 = 5,
        IsHitTestVisible = false,
        Visibility = Visibility.Collapsed,
    };
    private readonly StackPanel modes = new() { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
    /// <summary>
    /// One slot (42 units) wide, the same width as a palette swatch.
    /// </summary>
    private readonly Grid recolorGlyph = new() { Width = Slot, Height = 24 };
    private readonly Image ditherGlyph = new() { Width = 20, Height = 20, SnapsToDevicePixels = true };
    private MainViewModel? vm;
    /// <summary>
    /// -1 means no press is in progress. dragTarget is the slot the dragged ink would land in.
    /// </summary>
    private int dragFrom = -1, dragTarget = -1;
    private Point dragStart;
    /// <summary>
    /// Becomes true only after the pointer moves at least 5 units from dragStart.
    /// </summary>
    private bool dragging;

    /// <summary>
    /// Lays out four columns: the draw-color stack, the palette strip with its tags, the border
    /// swatch and mode buttons, and a star column that takes the leftover width.
    /// </summary>
    public PaletteBar()
    {
        ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        // Not given a column, so it lands in column 0.
        Children.Add(BuildCurrentInks());

        Border fill = new()
        {
            CornerRadius = new CornerRadius(5),
            Padding = new Thickness(1),
            Child = strip,
            HorizontalAlignment = HorizontalAlignment.Left,
        };
        // This background shows through the 1-unit padding and the 2-unit swatch margins as the
        // gap color between inks.
        fill.SetResourceReference(Border.BackgroundProperty, "Brush.SwatchGap");

        // The inks with their tag row flush under the strip.
        StackPanel inkGroup = new() { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(18, 0, 0, 0) };
        inkGroup.Children.Add(fill);
        inkGroup.Children.Add(tagRow);
        Grid.SetColumn(inkGroup, 1);
        Children.Add(inkGroup);

        StackPanel controls = new() { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        controls.Children.Add(BuildBorderSwatch());
        Border fence = new() { Width = 1, Margin = new Thickness(22, 2, 22, 2) };
        fence.SetResourceReference(Border.BackgroundProperty, "Brush.Line");
        controls.Children.Add(fence);
        controls.Children.Add(modes);
        Grid.SetColumn(controls, 2);
        Children.Add(controls);
    }

    /// <summary>The recolor mode's glyph: the secondary ink, an arrow, then the
    /// primary ink.</summary>
    public FrameworkElement RecolorGlyph => recolorGlyph;
    public FrameworkElement DitherGlyph => ditherGlyph;

    /// <summary>A toggle button as wide as the border swatch beside it, with
    /// its mode's label flush under it.</summary>
    public void AddModeButton(FrameworkElement button, string labelKey)
    {
        // 52 wide and RowHeight (44) tall, the same size as the border swatch, so the controls
        // line up in one row.
        button.Width = 52;
        button.Height = RowHeight;
        button.Margin = new Thickness(0);
        StackPanel group = new() { Margin = new Thickness(0, 0, 8, 0) };
        group.Children.Add(button);
        group.Children.Add(UnderLabel(labelKey));
        modes.Children.Add(group);
    }

    /// <summary>A small always-on caption under a palette entry or a mode
    /// button. Same scale and weight for all, so they read as one caption
    /// line.</summary>
    private TextBlock UnderLabel(string key)
    {
        TextBlock tag = new()
        {
            Margin = new Thickness(0, 3, 0, 0),
            FontSize = 10.5,
            FontWeight = FontWeights.Bold,
            TextAlignment = TextAlignment.Center,
        };
        tag.SetResourceReference(TextBlock.ForegroundProperty, "Brush.TextMuted");
        // A resource reference rather than a one-time lookup, so the caption shows whatever the
        // key currently resolves to.
        tag.SetResourceReference(TextBlock.TextProperty, key);
        return tag;
    }

    /// <summary>Asks for the color editor — 0-15 an ink, 16 the border.</summary>
    public event EventHandler<int>? EditColorRequested;

    /// <summary>
    /// Must be called before the bar shows any inks, because Rebuild and the other update methods
    /// do nothing while vm is null.
    /// </summary>
    public void Attach(MainViewModel viewModel)
    {
        vm = viewModel;
        vm.Changed += (_, e) =>
        {
            // Only project and palette changes recreate the swatches. Other change kinds leave the
            // bar untouched.
            if (e.Kind is ChangeKind.Project or ChangeKind.Palette)
            {
                Rebuild();
                UpdateDitherGlyph();
            }
        };
        vm.PropertyChanged += OnViewModelPropertyChanged;
        // Any change to the dither settings, such as the pattern or the offsets, redraws the
        // dither glyph.
        vm.Dither.PropertyChanged += (_, _) => UpdateDitherGlyph();
        // The swatch tooltips are plain strings copied in when each swatch is created, so a
        // language change must rebuild the swatches to refresh them.
        Loc.LanguageChanged += (_, _) => Rebuild();
        Rebuild();
        UpdateBorderOff();
        UpdateDitherGlyph();
    }

    private void OnViewModelPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // An ink-selection change needs no rebuild. It repaints the stack, rings and tags, then
        // the recolor glyph from the new inks.
        if (e.PropertyName is nameof(MainViewModel.PrimaryInk) or nameof(MainViewModel.SecondaryInk))
        {
            UpdateSelection();
            UpdateRecolorGlyph();
        }
        if (e.PropertyName == nameof(MainViewModel.ShowBorder))
            UpdateBorderOff();
    }

    /// <summary>The two draw colors — front over back, tappable to swap.</summary>
    private UIElement BuildCurrentInks()
    {
        // The transparent background makes the whole 50 by 50 area clickable, including the
        // corners the two squares leave empty.
        Grid stack = new() { Width = 50, Height = 50, Cursor = Cursors.Hand, Background = Brushes.Transparent };
        // Each 30-unit square sits in one corner of the 50-unit grid, so the squares overlap by 10
        // units. The front square is added second, so it draws on top.
        backInk.HorizontalAlignment = HorizontalAlignment.Right;
        backInk.VerticalAlignment = VerticalAlignment.Bottom;
        frontInk.HorizontalAlignment = HorizontalAlignment.Left;
        frontInk.VerticalAlignment = VerticalAlignment.Top;
        backInk.SetResourceReference(Border.BorderBrushProperty, "Brush.Text");
        frontInk.SetResourceReference(Border.BorderBrushProperty, "Brush.Text");
        stack.Children.Add(backInk);
        stack.Children.Add(frontInk);
        stack.SetResourceReference(ToolTipProperty, "Palette.SwapHint");
        stack.MouseLeftButtonDown += (_, e) =>
        {
            // Marked handled so the click does not bubble further up.
            vm?.SwapInksCommand.Execute(null);
            e.Handled = true;
        };
        // Swap arrows at 75% opacity.
        ContentControl arrows = new() { Content = FindResource("Icon.Swap"), Opacity = 0.75, Margin = new Thickness(6, 0, 0, 0), VerticalAlignment = VerticalAlignment.Bottom };
        StackPanel panel = new() { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        panel.Children.Add(stack);
        panel.Children.Add(arrows);
        return panel;
    }

    /// <summary>The border swatch — click it to open the color editor, right-click
    /// to toggle it. The slash marks a switched-off border without recoloring it.</summary>
    private UIElement BuildBorderSwatch()
    {
        // The brush is looked up once here, unlike the resource references used elsewhere.
        borderSwatch.Background = (Brush)FindResource("Brush.Backdrop");
        borderSwatch.Cursor = Cursors.Hand;
        borderSwatch.SetResourceReference(ToolTipProperty, "Palette.BorderHint");
        borderSwatch.MouseLeftButtonDown += (_, e) =>
        {
            // Passes the palette's border index where the ink swatches pass an ink number, so the
            // editor knows the border was clicked.
            EditColorRequested?.Invoke(this, Palette.BorderPen);
            e.Handled = true;
        };
        borderSwatch.MouseRightButtonDown += (_, e) =>
        {
            if (vm is not null)
                vm.ShowBorder = !vm.ShowBorder;
            e.Handled = true;
        };
        // The swatch with its caption under it.
        StackPanel cell = new();
        Grid shape = new();
        shape.Children.Add(borderSwatch);
        shape.Children.Add(borderOff);
        cell.Children.Add(shape);
        cell.Children.Add(UnderLabel("Palette.Border"));
        // A touch more air either side of the fence, hanging off it.
        Border wrap = new()
        {
            Child = cell,
            Margin = new Thickness(22, 0, 0, 0),
            Padding = new Thickness(22, 0, 0, 0),
            BorderThickness = new Thickness(1, 0, 0, 0),
        };
        wrap.SetResourceReference(Border.BorderBrushProperty, "Brush.Line");
        return wrap;
    }

    /// <summary>A hidden border shows the red slash.</summary>
    private void UpdateBorderOff() =>
        borderOff.Visibility = vm?.ShowBorder == false ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>The recolor mode's icon, redrawn from the live palette: the
    /// secondary ink, an arrow, then the primary ink.</summary>
    private void UpdateRecolorGlyph()
    {
        if (vm is null)
            return;
        Brush line = (Brush)FindResource("Brush.Text");
        // Clamps the ink to 15 before indexing the palette, so ink 20 would show palette entry 15.
        Brush Ink(byte ink) => PageBitmap.ToBrush(vm.Palette[Math.Min((int)ink, 15)], vm.Profile);
        // The glyph is rebuilt from scratch on every call, so its three children never pile up.
        recolorGlyph.Children.Clear();
        recolorGlyph.Children.Add(new Rectangle { Width = 15, Height = 15, RadiusX = 3, RadiusY = 3, Fill = Ink(vm.SecondaryInk), Stroke = line, StrokeThickness = 1, HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Center });
        // In the 42 by 24 glyph, the left square spans 0 to 15 and the right square 27 to 42. The
        // arrow's shaft runs from x 17 to 25 at y 12, and its head goes from (22,9) to the tip and
        // back to (22,15).
        recolorGlyph.Children.Add(new Path
        {
            Data = Geometry.Parse("M17,12 H25 M22,9 L25.2,12 L22,15"),
            Stroke = line,
            StrokeThickness = 1.5,
            StrokeStartLineCap = PenLineCap.Round,
            StrokeEndLineCap = PenLineCap.Round,
            StrokeLineJoin = PenLineJoin.Round,
        });
        recolorGlyph.Children.Add(new Rectangle { Width = 15, Height = 15, RadiusX = 3, RadiusY = 3, Fill = Ink(vm.PrimaryInk), Stroke = line, StrokeThickness = 1, HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Center });
    }

    private void UpdateDitherGlyph()
    {
        if (vm is null)
            return;
        // Renders the current pattern at its current offsets in the text brush, so the glyph
        // follows both the pattern and the theme's text color.
        ditherGlyph.Source = DitherPreview.Image(
            vm.Dither.Pattern, 8, 8, 2.5, 2.5, (Brush)FindResource("Brush.Text"),
            null, vm.Dither.OffsetX, vm.Dither.OffsetY);
    }

    // The cell height the row converges on — the ink swatch and the border's.
    private const double RowHeight = 44;

    /// <summary>Ink i sits at x = i*42 + 2, one slot per ink.</summary>
    private const double SwatchSize = 38, SwatchMargin = 2, Slot = SwatchSize + 2 * SwatchMargin;

    /// <summary>
    /// Recreates one swatch and one empty tag per ink in vm.Format.InkCount. UpdateSelection then
    /// fills in the tags and rings.
    /// </summary>
    private void Rebuild()
    {
        if (vm is null)
            return;
        // Must run before the list is cleared. It resets the transforms of the old swatches while
        // dragFrom still indexes them, and it clears the drag state so no gesture keeps a slot
        // from the old list.
        CancelDrag();
        strip.Children.Clear();
        tagRow.Children.Clear();
        swatches.Clear();
        for (int ink = 0; ink < vm.Format.InkCount; ink++)
        {
            Grid swatch = CreateSwatch(ink);
            swatches.Add(swatch);
            strip.Children.Add(swatch);
            // Each tag is one slot wide, so tag i stays centered under swatch i.
            tagRow.Children.Add(new TextBlock
            {
                Width = Slot,
                TextAlignment = TextAlignment.Center,
                FontSize = 10.5,
                FontWeight = FontWeights.Bold,
            });
        }
        // The border color is refreshed here too, because palette changes reach the bar only
        // through Rebuild.
        borderSwatch.BorderBrush = PageBitmap.ToBrush(vm.Palette.Border, vm.Profile);
        UpdateSelection();
        UpdateRecolorGlyph();
    }

    /// <summary>
    /// Child order is fixed: 0 is the color (or its transparent wrapper), 1 the ink number, 2 the
    /// primary ring, 3 the secondary ring. UpdateSelection reads children 2 and 3 by index.
    /// </summary>
    private Grid CreateSwatch(int ink)
    {
        // Only called from Rebuild after its null check, so vm is set here.
        HardwareColor color = vm!.Palette[ink];
        // Each swatch gets its own TranslateTransform, which the drag code casts and moves. Tag
        // stores the ink number that OnSwatchLeftDown reads back.
        Grid grid = new()
        {
            Width = SwatchSize,
            Height = SwatchSize,
            Margin = new Thickness(SwatchMargin),
            Cursor = Cursors.Hand,
            RenderTransform = new TranslateTransform(),
            Tag = ink,
        };
        grid.Children.Add(new Rectangle { Fill = PageBitmap.ToBrush(color, vm.Profile), RadiusX = 3, RadiusY = 3 });
        grid.Children.Add(new TextBlock
        {
            Text = ink.ToString(),
            FontSize = 10,
            Margin = new Thickness(4, 2, 0, 0),
            Opacity = 0.75,
            Foreground = PageBitmap.ContrastBrush(color, vm.Profile),
        });
        // Selection marks: a double ring while primary; a dashed accent ring
        // while the color is only secondary.
        grid.Children.Add(new Grid
        {
            Visibility = Visibility.Collapsed,
            Children =
            {
                new Rectangle { Stroke = Brushes.White, StrokeThickness = 3, RadiusX = 3, RadiusY = 3 },
                new Rectangle { Stroke = new SolidColorBrush(Color.FromArgb(0xC0, 0x10, 0x08, 0x20)), StrokeThickness = 1.2, Margin = new Thickness(3), RadiusX = 2, RadiusY = 2 },
            },
        });
        // The dashed secondary ring, child 3.
        grid.Children.Add(new Rectangle
        {
            Stroke = (Brush)FindResource("Brush.AccentBright"),
            StrokeThickness = 3,
            StrokeDashArray = [1.2, 0.8],
            RadiusX = 3,
            RadiusY = 3,
            Visibility = Visibility.Collapsed,
        });

        // In sprite mode, ink 0's fill is wrapped together with the checker mark, still at index
        // 0, so the ring indices 2 and 3 do not change.
        if (ink == 0 && vm.IsSprites)
        {
            // Sprite ink 0 is transparent.
            UIElement backdrop = grid.Children[0];
            grid.Children.RemoveAt(0);
            Grid transparent = new();
            transparent.Children.Add(backdrop);
            transparent.Children.Add(TransparentMark());
            grid.Children.Insert(0, transparent);
            grid.ToolTip = Loc.Get("Palette.Transparent");
        }
        else
        {
            // Built as a fixed string here, which is why Attach rebuilds on a language change.
            grid.ToolTip = $"{Loc.Format("Palette.Ink", ink)} · {Loc.ColorName(color)}\n{Loc.Get("Palette.Hint")}";
        }

        grid.MouseLeftButtonDown += OnSwatchLeftDown;
        grid.MouseMove += OnSwatchMove;
        grid.MouseLeftButtonUp += OnSwatchLeftUp;
        // If capture is lost during a drag, the swatches snap back and no move happens. Releasing
        // capture in OnSwatchLeftUp also raises this event.
        grid.LostMouseCapture += (_, _) =>
        {
            if (dragging)
                CancelDrag();
        };
        // A right click only picks the secondary ink. It never starts a drag.
        grid.MouseRightButtonDown += (_, e) =>
        {
            vm?.SelectInk(ink, true);
            e.Handled = true;
        };
        return grid;
    }

    /// <summary>The transparent ink's mark — a white and light grey
    /// checkerboard, like every image editor, in the swatch's corner.</summary>
    private static UIElement TransparentMark()
    {
        // A 2 by 2 tile: white underneath, with grey unit squares at (0,0) and (1,1). The 6-unit
        // viewport scales each checker cell to 3 units, about 4.7 cells across the 14-unit mark.
        DrawingGroup tile = new();
        tile.Children.Add(new GeometryDrawing(
            Brushes.White, null,
            new RectangleGeometry(new Rect(0, 0, 2, 2))));
        GeometryGroup board = new();
        board.Children.Add(new RectangleGeometry(new Rect(0, 0, 1, 1)));
        board.Children.Add(new RectangleGeometry(new Rect(1, 1, 1, 1)));
        tile.Children.Add(new GeometryDrawing(
            new SolidColorBrush(Color.FromRgb(0xB8, 0xB8, 0xB8)), null, board));
        DrawingBrush texture = new(tile)
        {
            TileMode = TileMode.Tile,
            Viewport = new Rect(0, 0, 6, 6),
            ViewportUnits = BrushMappingMode.Absolute,
        };
        // The brush is frozen because it never changes after this point.
        texture.Freeze();
        return new Border
        {
            Width = 14,
            Height = 14,
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Bottom,
            CornerRadius = new CornerRadius(3, 0, 3, 0),
            Background = texture,
            BorderBrush = new SolidColorBrush(Color.FromArgb(0x90, 0x20, 0x20, 0x20)),
            BorderThickness = new Thickness(1, 1, 0, 0),
            IsHitTestVisible = false,
        };
    }

    /// <summary>Paints the draw-color stack, the swatches' selection rings and
    /// the tags under them.</summary>
    private void UpdateSelection()
    {
        if (vm is null)
            return;
        // Clamped to 15 the same way as in UpdateRecolorGlyph.
        HardwareColor front = vm.Palette[Math.Min((int)vm.PrimaryInk, 15)];
        HardwareColor back = vm.Palette[Math.Min((int)vm.SecondaryInk, 15)];
        frontInk.Background = PageBitmap.ToBrush(front, vm.Profile);
        backInk.Background = PageBitmap.ToBrush(back, vm.Profile);
        for (int i = 0; i < swatches.Count; i++)
        {
            // Index 2 is the primary ring, index 3 the secondary one.
            swatches[i].Children[2].Visibility = i == vm.PrimaryInk ? Visibility.Visible : Visibility.Collapsed;
            // When one ink is both primary and secondary, only the primary double ring shows on
            // that swatch.
            swatches[i].Children[3].Visibility = i == vm.SecondaryInk && i != vm.PrimaryInk ? Visibility.Visible : Visibility.Collapsed;
            // "L" marks the primary, "R" the secondary.
            TextBlock tag = (TextBlock)tagRow.Children[i];
            string left = Loc.Get("Palette.LeftShort");
            string right = Loc.Get("Palette.RightShort");
            bool primary = i == vm.PrimaryInk;
            bool secondary = i == vm.SecondaryInk;
            // When one ink is both, its tag joins the two short labels with a space. Inks that are
            // neither get an empty tag.
            tag.Text = primary && secondary ? left + " " + right
                     : primary ? left
                     : secondary ? right
                     : "";
            // The primary ink's tag uses the text color. Every other tag uses the accent color,
            // though only the secondary ink's tag has text.
            tag.Foreground = (Brush)FindResource(i == vm.PrimaryInk ? "Brush.Text" : "Brush.AccentBright");
        }
    }

    // ----- swatch gestures -----

    private void OnSwatchLeftDown(object sender, MouseButtonEventArgs e)
    {
        Grid swatch = (Grid)sender;
        int ink = (int)swatch.Tag;
        e.Handled = true;
        // On a double click, the second press opens the editor and returns before capturing, so no
        // drag starts from it.
        if (e.ClickCount == 2)
        {
            EditColorRequested?.Invoke(this, ink);
            return;
        }
        // Select immediately; a drag may follow.
        vm?.SelectInk(ink, false);
        // The press point is recorded in strip coordinates. Capture keeps move and up events
        // coming to this swatch even after the pointer leaves it.
        dragFrom = ink;
        dragTarget = ink;
        dragStart = e.GetPosition(strip);
        swatch.CaptureMouse();
    }

    private void OnSwatchMove(object sender, MouseEventArgs e)
    {
        // Acts only while a press is active and the left button is still down.
        if (dragFrom < 0 || e.LeftButton != MouseButtonState.Pressed)
            return;
        // Sprite ink 0 never starts a drag, so releasing it counts as a plain click.
        if (vm?.IsSprites == true && dragFrom == 0)
            return; // the transparent ink stays put
        // Only the horizontal distance matters, since swatches move along the row only.
        double delta = e.GetPosition(strip).X - dragStart.X;
        if (!dragging)
        {
            // A 5-unit dead zone, so a click with slight jitter stays a click.
            if (Math.Abs(delta) < 5)
                return;
            dragging = true;
            Grid dragged = swatches[dragFrom];
            Panel.SetZIndex(dragged, 10);
            dragged.Effect = (Effect)FindResource("Shadow.Glow");
            // The tags are hidden while swatches slide, because they no longer match the slots
            // above them.
            tagRow.Visibility = Visibility.Hidden;
        }

        // In sprite mode slot 0 stays locked, so nothing can be dropped in front of the
        // transparent ink.
        int origin = vm?.IsSprites == true ? 1 : 0;
        // With 16 swatches, dragFrom 3 and sprite mode, the clamp range runs from (1-3)*42 = -84
        // to 12*42 = 504.
        double maxDelta = (swatches.Count - 1 - dragFrom) * Slot;
        double minDelta = (origin - dragFrom) * Slot;
        delta = Math.Clamp(delta, minDelta, maxDelta);
        TranslateTransform dragTransform = (TranslateTransform)swatches[dragFrom].RenderTransform;
        dragTransform.X = delta;
        // Lifts the dragged swatch 4 units while it moves.
        dragTransform.Y = -4;

        // Rounds to the nearest slot. With dragFrom 3 and a delta of 100, 3 + 100/42 ≈ 5.38, so
        // the target is slot 5.
        int target = Math.Clamp((int)Math.Round(dragFrom + delta / Slot), origin, swatches.Count - 1);
        // The neighbors animate again only when the target slot changes.
        if (target == dragTarget)
            return;
        dragTarget = target;
        // The swatches between the origin and the target slide one slot over.
        for (int i = 0; i < swatches.Count; i++)
        {
            if (i == dragFrom)
                continue;
            double shift = 0;
            // With dragFrom 3 and target 5, swatches 4 and 5 slide 42 units left into the gap.
            // With target 1, swatches 1 and 2 slide 42 units right. All other swatches animate
            // back to 0, undoing any earlier shift.
            if (dragFrom < target && i > dragFrom && i <= target)
                shift = -Slot;
            else if (target < dragFrom && i >= target && i < dragFrom)
                shift = Slot;
            TranslateTransform translate = (TranslateTransform)swatches[i].RenderTransform;
            // The animation holds X until it is removed, which is why CancelDrag clears it
            // explicitly.
            translate.BeginAnimation(TranslateTransform.XProperty, new DoubleAnimation(shift, TimeSpan.FromMilliseconds(110))
            {
                EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut },
            });
        }
    }

    private void OnSwatchLeftUp(object sender, MouseButtonEventArgs e)
    {
        if (dragFrom < 0)
            return;
        // Copied before releasing capture, because the release raises LostMouseCapture, which
        // during a drag resets dragFrom and dragTarget to -1.
        int from = dragFrom, to = dragTarget;
        // A drag that ends back on its own slot is neither a move nor a plain click, so it does
        // nothing.
        bool moved = dragging && from != to;
        bool plain = !dragging;
        ((IInputElement)sender).ReleaseMouseCapture();
        CancelDrag();
        e.Handled = true;
        if (moved)
        {
            vm?.MoveInk(from, to);
            return;
        }

        // A plain click calls ChooseInkFromPalette after the press has already called SelectInk
        // for the same ink.
        if (plain)
            vm?.ChooseInkFromPalette(from);
    }

    /// <summary>Puts every swatch and the tag row back in place and ends any
    /// drag.</summary>
    private void CancelDrag()
    {
        // The transforms are reset only when dragFrom is a valid index into the current swatch
        // list.
        if (dragFrom >= 0 && dragFrom < swatches.Count)
        {
            foreach (Grid swatch in swatches)
            {
                TranslateTransform t = (TranslateTransform)swatch.RenderTransform;
                // Stop any running slide and clear its offset.
                t.BeginAnimation(TranslateTransform.XProperty, null);
                t.X = t.Y = 0;
                Panel.SetZIndex(swatch, 0);
                swatch.Effect = null;
            }
        }
        // The tag row and the drag fields are reset even when no swatch was touched.
        tagRow.Visibility = Visibility.Visible;
        dragging = false;
        dragFrom = dragTarget = -1;
    }

}
