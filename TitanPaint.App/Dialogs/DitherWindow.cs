namespace TitanPaint.App.Dialogs;

using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Shapes;
using TitanPaint.App.Rendering;
using TitanPaint.App.Services;
using TitanPaint.App.ViewModels;
using TitanPaint.Core.Hardware;
using TitanPaint.Core.Tools;
using Brush = System.Windows.Media.Brush;

/// <summary>Floating dither control — the pattern tiles previewed in the
/// current inks, the second-ink fill toggle and the small step buttons for
/// the tile offset. Modeless so the user can sit in it while drawing.</summary>
public sealed class DitherWindow : DialogBase
{
    private const double Tile = 48; // preview size of each pattern tile

    private readonly MainViewModel vm;
    private readonly List<(ToggleButton, Image, int)> tiles = [];
    private readonly CheckBox active, fillGaps;
    private readonly TextBlock offsetXValue = ValueText(), offsetYValue = ValueText();
    /// <summary>
    /// Set for the whole of Sync so that events raised by setting IsChecked and the tile states
    /// cannot re-enter Sync partway through.
    /// </summary>
    private bool syncing;

    public DitherWindow(Window owner, MainViewModel vm) : base(owner, Loc.Get("Dither.Title"))
    {
        this.vm = vm;
        ShowInTaskbar = false;

        // ---- Active toggle (mirrors the toolbar) -------------------------
        active = new CheckBox { Content = new TextBlock { Text = Loc.Get("Dither.Active"), FontWeight = FontWeights.SemiBold },
                                Margin = new(0, 0, 0, 12) };
        // Click fires only on user input, so Sync writing IsChecked does not push the value back
        // into the view model.
        active.Click += (_, __) => vm.DitherMode = active.IsChecked == true;
        Body.Children.Add(active);

        // ---- Pattern grid: a preview of each pattern tile ------------------
        Body.Children.Add(Section("Dither.Patterns"));
        var grid = new UniformGrid { Columns = 8, HorizontalAlignment = HorizontalAlignment.Left };
        for (int i = 0; i < DitherPattern.Presets.Count; i++)
        {
            var tile = new Image { Width = Tile, Height = Tile, SnapsToDevicePixels = true };
            RenderOptions.SetEdgeMode(tile, EdgeMode.Aliased);
            // Copied per iteration so each Click handler keeps its own index instead of the loop
            // variable's final value.
            int index = i;
            var pattern = DitherPattern.Presets[i];
            var btn = new ToggleButton
            {
                Style = (Style)FindResource("Chip"), Width = 60, Height = 60, Margin = new(0, 0, 6, 6),
                Content = new Border { CornerRadius = new(3), ClipToBounds = true, Child = tile },
                ToolTip = $"{Loc.Get("Dither.Pattern." + pattern.Key)} · {pattern.Density:P0}"
            };
            // Picking a pattern also turns dither mode on; Sync runs straight away so the chosen
            // tile shows checked even if no property change arrives.
            btn.Click += (_, __) => { vm.Dither.PatternIndex = index; vm.DitherMode = true; Sync(); };
            tiles.Add((btn, tile, index));
            grid.Children.Add(btn);
        }
        Body.Children.Add(grid);

        // ---- Tile offset: which pixel of the tile lands on the
        //      canvas origin. Shift it to line the pattern up ----------------
        var offsetHeader = Section("Dither.Offset");
        offsetHeader.Margin = new(0, 12, 0, 6);
        Body.Children.Add(offsetHeader);
        var offsets = new StackPanel { Orientation = Orientation.Horizontal };
        offsets.Children.Add(OffsetControl("x", offsetXValue, d => vm.Dither.ShiftX(d), "Dither.OffsetXHint"));
        offsets.Children.Add(new Border { Width = 28 });
        offsets.Children.Add(OffsetControl("y", offsetYValue, d => vm.Dither.ShiftY(d), "Dither.OffsetYHint"));
        Body.Children.Add(offsets);

        // ---- Fill: show the second ink in the gaps, or transparent ---------
        fillGaps = new CheckBox { Content = Loc.Get("Dither.FillGaps"), Margin = new(0, 14, 0, 0) };
        fillGaps.Click += (_, __) => vm.Dither.FillGaps = fillGaps.IsChecked == true;
        Body.Children.Add(fillGaps);

        Body.Children.Add(new TextBlock
        {
            Text = Loc.Get("Dither.Hint"), TextWrapping = TextWrapping.Wrap, MaxWidth = 528,
            HorizontalAlignment = HorizontalAlignment.Left, FontSize = 11.5,
            Foreground = (Brush)FindResource("Brush.TextMuted"), Margin = new(0, 12, 0, 0)
        });

        var close = AddButton(Loc.Get("Common.Close"), isCancel: true);
        close.Click += (_, __) => Close();

        vm.PropertyChanged += OnChanged;
        vm.Dither.PropertyChanged += OnChanged;
        vm.Changed += OnPaletteChanged;
        // The window outlives no view model, so all three handlers are removed on close; otherwise
        // the view model would keep the closed window alive and keep re-rendering it.
        Closed += (_, __) => { vm.PropertyChanged -= OnChanged; vm.Dither.PropertyChanged -= OnChanged; vm.Changed -= OnPaletteChanged; };
        // Sync once at the end so the controls start from the view model's current state rather
        // than their defaults.
        Sync();
    }

    protected override void OnEscape() => Close();

    private void OnChanged(object? sender, PropertyChangedEventArgs e) => Sync();

    /// <summary>
    /// Only structural and palette changes can alter the ink colours or the screen mode, so other
    /// change kinds skip the re-render.
    /// </summary>
    private void OnPaletteChanged(object? sender, ProjectChangedEventArgs e)
    {
        // The tiles swatch the CURRENT ink colours, so re-render them when
        // the palette changes — the same pattern reads as a different
        // contrast for every primary/secondary combination.
        if (e.Kind is ChangeKind.Project or ChangeKind.Palette) Sync();
    }

    private void Sync()
    {
        if (syncing) return;
        syncing = true;
        active.IsChecked = vm.DitherMode;
        fillGaps.IsChecked = vm.Dither.FillGaps;
        offsetXValue.Text = vm.Dither.OffsetX.ToString();
        offsetYValue.Text = vm.Dither.OffsetY.ToString();

        // Swatch with the colours the canvas will actually use.
        Brush Ink(byte ink) => PageBitmap.ToBrush(vm.Palette[Math.Min(ink, (byte)15)], vm.Profile);
        var foreground = Ink(vm.PrimaryInk);
        // With gap filling off the gaps show the window backdrop rather than the second ink.
        var background = vm.Dither.FillGaps ? Ink(vm.SecondaryInk) : (Brush)FindResource("Brush.Backdrop");

        // Each preview is sized by the current mode's pixel width, so the
        // pattern keeps its proportions in every mode.
        double pix = 6;
        // One tile pixel is 6 units high and 6 × PixelWidthUnits / 2 wide; for example 4 width
        // units give 12 × 6, so wide-pixel modes draw wider cells.
        double logicalWidth = pix * ScreenModeInfo.PixelWidthUnits(vm.Format.Mode) / ScreenModeInfo.PixelHeightUnits, logicalHeight = pix;
        // Cell counts are rounded up so the preview always covers the whole 48-unit tile; with 12
        // × 6 cells that is 4 across and 8 down.
        int kx = (int)Math.Ceiling(Tile / logicalWidth), ky = (int)Math.Ceiling(Tile / logicalHeight);
        foreach (var (btn, tile, index) in tiles)
        {
            tile.Source = DitherPreview.Image(DitherPattern.Presets[index], kx, ky, logicalWidth, logicalHeight,
                                              foreground, background, vm.Dither.OffsetX, vm.Dither.OffsetY);
            btn.IsChecked = index == vm.Dither.PatternIndex;
        }
        syncing = false;
    }

    /// <summary>A labelled − / + pair stepping one axis of the tile offset.</summary>
    private StackPanel OffsetControl(string axis, TextBlock value, Action<int> shift, string hintKey)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, ToolTip = Loc.Get(hintKey) };
        row.Children.Add(new TextBlock { Text = axis, FontWeight = FontWeights.SemiBold,
                                         VerticalAlignment = VerticalAlignment.Center, Margin = new(0, 0, 10, 0) });
        // RepeatButton keeps firing while held, so each step moves the offset by one per repeat.
        row.Children.Add(Step(false, () => shift(-1)));
        row.Children.Add(value);
        row.Children.Add(Step(true, () => shift(+1)));
        return row;
    }

    /// <summary>A small − or + repeat button drawn as a vector sign.</summary>
    private RepeatButton Step(bool plus, Action act)
    {
        var btn = new RepeatButton { Style = (Style)FindResource("Btn.Step"), Margin = new(0) };
        btn.Content = new Path
        {
            // Horizontal bar, plus a vertical bar for "+".
            Data = Geometry.Parse(plus ? "M0,5 H10 M5,0 V10" : "M0,5 H10"), Width = 10, Height = 10,
            Stroke = (Brush)FindResource("Brush.Text"), StrokeThickness = 2,
            StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round
        };
        btn.Click += (_, __) => act();
        return btn;
    }

    private static TextBlock ValueText() => new()
        { Width = 30, TextAlignment = TextAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
          FontWeight = FontWeights.SemiBold };

    private static TextBlock Section(string key) => new()
        { Text = Loc.Get(key), Style = (Style)Application.Current.FindResource("Text.Section"), Margin = new(0, 0, 0, 6) };
}
