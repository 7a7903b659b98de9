/*
 * Shows one retouch tool (outline, pixel-perfect or clean-up) as a dialog over a live preview run
 * held by the view model. The constructor builds the zone cards, then the controls for the chosen
 * kind, then the summary and buttons, and opens the run with BeginRetouch before subscribing to
 * the view model's events. Every setting change, zone event or ink change leads to Update, which
 * sends the matching per-kind method a delegate to pass to UpdateRetouch and writes the scope and
 * result into the summary. Closing always unsubscribes and cancels the run unless Apply was
 * pressed first.
 */
using System.ComponentModel;
using TitanPaint.App.Rendering;
using TitanPaint.App.Services;
using TitanPaint.App.ViewModels;
using TitanPaint.Core.Imaging;
using TitanPaint.Core.Tools;

namespace TitanPaint.App.Dialogs;

/// <summary>
/// The shared shell of the three raster retouch tools: the zone choice, the settings specific
/// to each tool, a live count of the result, then Apply or Cancel. The settings only recompute
/// the preview, so changing them restores the source rather than compounding — see
/// <see cref="MainViewModel.UpdateRetouch"/>.
/// </summary>
public sealed class RetouchWindow : DialogBase
{
    private readonly MainViewModel vm;
    private readonly RetouchKind kind;
    private readonly RadioButton whole;
    private readonly RadioButton zone;
    /// <summary>
    /// One text block reused for the whole dialog life; each Update replaces its text with a scope
    /// line and a result line.
    /// </summary>
    private readonly TextBlock summary = new()
    {
        TextWrapping = System.Windows.TextWrapping.Wrap,
        MaxWidth = 430,
        LineHeight = 20
    };
    /// <summary>
    /// Set only by the Apply button, just before Close, so the Closed handler knows not to cancel
    /// the run.
    /// </summary>
    private bool applied;
    /// <summary>
    /// Blocks Update from re-entering while it runs, since handlers it may trigger on the view
    /// model also call Update.
    /// </summary>
    private bool updating;
    /// <summary>
    /// Only the controls of the chosen kind are ever assigned; the rest stay null and are read only
    /// by the Update method of their own kind.
    /// </summary>
    private Slider thicknessX = null!;
    private Slider thicknessY = null!;
    private RadioButton outside = null!;
    private RadioButton inside = null!;
    private CheckBox squareCorners = null!;
    private CheckBox rightInkBackground = null!;
    private Border inkSwatch = null!;
    private CheckBox corners = null!;
    private CheckBox bumps = null!;
    private CheckBox isolated = null!;
    private Slider passes = null!;
    private Slider groupSize = null!;
    private CheckBox diagonals = null!;

    /// <summary>
    /// The title comes from the key "Retouch." plus the kind, with any trailing '…' trimmed off the
    /// localized text.
    /// </summary>
    public RetouchWindow(System.Windows.Window owner, MainViewModel vm, RetouchKind kind)
        : base(owner, Loc.Get("Retouch." + kind).TrimEnd('…'))
    {
        this.vm = vm;
        this.kind = kind;
        ShowInTaskbar = false;

        Body.Children.Add(Hint(Loc.Get($"Retouch.{kind}.Intro"), 14));

        Body.Children.Add(Section("Retouch.Zone"));
        StackPanel choice = new() { Orientation = Orientation.Horizontal, Margin = new(0, 0, 0, 14) };
        // Clean-up gets its own detail text for the whole-image card.
        whole = Card("Retouch.Whole", Loc.Get(
            kind == RetouchKind.CleanUp ? "Retouch.WholeDetailDetect" : "Retouch.WholeDetail"));
        zone = Card("Retouch.ZoneChosen", Loc.Get("Retouch.ZoneDetail"));
        // Checked here, before the Checked handler is attached, so building the dialog does not
        // call ClearRetouchZone.
        whole.IsChecked = true;
        // Choosing "whole" drops the retouch zone.
        whole.Checked += (_, _) => { vm.ClearRetouchZone(); Update(); };
        zone.Checked += (_, _) => Update();
        choice.Children.Add(whole);
        choice.Children.Add(zone);
        Body.Children.Add(choice);

        switch (kind)
        {
            case RetouchKind.Outline: BuildOutline(); break;
            case RetouchKind.PixelPerfect: BuildPixelPerfect(); break;
            case RetouchKind.CleanUp: BuildCleanUp(); break;
        }

        Body.Children.Add(new Border
        {
            Background = (System.Windows.Media.Brush)FindResource("Brush.PanelRaised"),
            CornerRadius = new(8),
            Padding = new(14, 10, 14, 10),
            Margin = new(0, 14, 0, 0),
            Child = summary
        });

        // Cancel only closes; undoing the preview is left to the Closed handler, which Escape and
        // the window's close button also reach.
        AddButton(Loc.Get("Common.Cancel")).Click += (_, _) => Close();
        Button go = AddButton(Loc.Get("Retouch.Apply"), true, true);
        // The flag must be set before Close, because Close runs the Closed handler at once and
        // would otherwise cancel the applied run.
        go.Click += (_, _) => { applied = true; vm.ApplyRetouch(); Close(); };

        // The run is opened before the first Update, which returns early while IsRetouchPreview is
        // false.
        vm.BeginRetouch();
        vm.RetouchZoneChanged += OnZoneChanged;
        vm.RetouchCancelled += OnCancelled;
        vm.RetouchRetargeted += OnRetargeted;
        vm.PropertyChanged += OnViewModelChanged;
        // Unsubscribing keeps the view model's events from holding and calling a closed dialog.
        Closed += (_, _) =>
        {
            vm.RetouchZoneChanged -= OnZoneChanged;
            vm.RetouchCancelled -= OnCancelled;
            vm.RetouchRetargeted -= OnRetargeted;
            vm.PropertyChanged -= OnViewModelChanged;
            if (!applied)
            {
                vm.CancelRetouch();
            }
        };
        // The first preview is computed only once loaded; slider and check changes during
        // construction hit the IsLoaded guard and are ignored.
        Loaded += (_, _) => Update();
    }

    protected override void OnEscape() => Close();

    /// <summary>
    /// The retouch preview was torn down elsewhere, so the dialog closes instead of
    /// sitting on a gone run and waiting for its Apply button.
    /// </summary>
    private void OnCancelled(object? sender, EventArgs e) => Close();

    /// <summary>
    /// The retouch moved to another source: the preview is recomputed against it.
    /// </summary>
    private void OnRetargeted(object? sender, EventArgs e) => Update();

    /// <summary>
    /// A zone landing asks for "zone" — and must track the drawing switching between a drawn
    /// zone and none at all.
    /// </summary>
    private void OnZoneChanged(object? sender, EventArgs e)
    {
        // Only a zone that exists switches the card; when the zone goes away the card stays as it
        // is. Setting IsChecked also raises the zone card's Checked handler, which runs its own
        // Update.
        if (vm.RetouchZone is not null && zone.IsChecked != true)
        {
            zone.IsChecked = true;
        }
        Update();
    }

    private void OnViewModelChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only the outline reads the inks, for its swatch, its ink and optionally its background,
        // so other kinds ignore these changes.
        if (kind == RetouchKind.Outline &&
            (e.PropertyName is nameof(MainViewModel.PrimaryInk) or nameof(MainViewModel.SecondaryInk)))
        {
            Update();
        }
    }

    // ---- Settings ----

    private void BuildOutline()
    {
        Body.Children.Add(Section("Retouch.Outline.Settings"));

        StackPanel ink = new() { Orientation = Orientation.Horizontal, Margin = new(0, 0, 0, 10) };
        inkSwatch = new Border
        {
            Width = 26,
            Height = 18,
            CornerRadius = new(3),
            BorderThickness = new(1),
            Margin = new(0, 0, 10, 0)
        };
        inkSwatch.SetResourceReference(Border.BorderBrushProperty, "Brush.LineStrong");
        ink.Children.Add(inkSwatch);
        ink.Children.Add(new TextBlock
        {
            Text = Loc.Get("Retouch.Outline.Ink"),
            VerticalAlignment = VerticalAlignment.Center
        });
        Body.Children.Add(ink);

        // Both widths range from 0 to 20 pixels and start at 1.
        thicknessX = SliderRow("Retouch.Outline.WidthX", 0, 20, 1, " px");
        thicknessY = SliderRow("Retouch.Outline.WidthY", 0, 20, 1, " px");

        StackPanel side = new() { Orientation = Orientation.Horizontal, Margin = new(0, 4, 0, 8) };
        // A group name of its own keeps these two buttons apart from the zone cards' group.
        outside = new RadioButton { Content = Loc.Get("Retouch.Outline.Outside"), GroupName = "OutlineSide", IsChecked = true, Margin = new(0, 0, 22, 0) };
        inside = new RadioButton { Content = Loc.Get("Retouch.Outline.Inside"), GroupName = "OutlineSide" };
        outside.SetResourceReference(Control.ForegroundProperty, "Brush.Text");
        inside.SetResourceReference(Control.ForegroundProperty, "Brush.Text");
        outside.Checked += (_, _) => Update();
        inside.Checked += (_, _) => Update();
        side.Children.Add(outside);
        side.Children.Add(inside);
        Body.Children.Add(side);

        // Both start checked, so by default the background is the secondary ink.
        squareCorners = Check("Retouch.Outline.Square", true);
        rightInkBackground = Check("Retouch.Outline.RightInk", true);
    }

    private void BuildPixelPerfect()
    {
        Body.Children.Add(Section("Retouch.PixelPerfect.Settings"));
        corners = Check("Retouch.PixelPerfect.Corners", true);
        bumps = Check("Retouch.PixelPerfect.Bumps", true);
        isolated = Check("Retouch.PixelPerfect.Isolated", false);
        // One to three passes, starting at one, shown with no unit.
        passes = SliderRow("Retouch.PixelPerfect.Passes", 1, 3, 1, "");
    }

    private void BuildCleanUp()
    {
        Body.Children.Add(Section("Retouch.CleanUp.Settings"));
        // Group size ranges from 1 to 8 pixels and starts at 1.
        groupSize = SliderRow("Retouch.CleanUp.Size", 1, 8, 1, " px");
        diagonals = Check("Retouch.CleanUp.Diagonals", true);
    }

    // ---- Update ----

    private void Update()
    {
        // Skips nested calls, calls before loading, and calls after the preview run has ended.
        if (updating || !IsLoaded ||
            !vm.IsRetouchPreview)
        {
            return;
        }
        updating = true;

        // Any kind other than the first two falls to the clean-up arm.
        string result = kind switch
        {
            RetouchKind.Outline => UpdateOutline(),
            RetouchKind.PixelPerfect => UpdatePixelPerfect(),
            _ => UpdateCleanUp()
        };
        // With a zone the scope shows its size; with the zone card checked but nothing drawn it
        // asks for a zone; otherwise it names the whole image.
        string scope = vm.RetouchZone is { } z
            ? Loc.Format("Retouch.InZone", z.Width, z.Height)
            : zone.IsChecked == true ? Loc.Get("Retouch.DrawZone")
                                     : Loc.Get("Retouch.InWhole");
        summary.Text = scope + "\n" + result;
        updating = false;
    }

    private string UpdateOutline()
    {
        byte ink = vm.PrimaryInk;
        // The palette index is capped at 15, so an ink of 20 shows the colour of entry 15 in the
        // swatch.
        inkSwatch.Background = PageBitmap.ToBrush(vm.Palette[Math.Min(ink, (byte)15)], vm.Profile);

        var (source, zoneRect) = vm.RetouchSource!.Value;
        // This background serves only the element count and the summary; the preview delegate
        // resolves its own.
        byte background = rightInkBackground.IsChecked == true
            ? vm.SecondaryInk
            : Retouch.Background(source, zoneRect);
        int count = Retouch.CountElements(source, background, zoneRect);
        // Control values are copied into locals so the delegate keeps the settings of this Update,
        // whenever UpdateRetouch runs it.
        int widthX = (int)thicknessX.Value;
        int widthY = (int)thicknessY.Value;
        bool outer = outside.IsChecked == true;
        bool square = squareCorners.IsChecked == true;
        bool rightInk = rightInkBackground.IsChecked == true;
        int changed = vm.UpdateRetouch((src, dst, z) =>
        {
            // Keep the background resolution inside this delegate so it points to the live
            // source every time the settings recompute it.
            byte bg = rightInk ? vm.SecondaryInk : Retouch.Background(src, z);
            return Retouch.Outline(src, dst, ink, widthX, widthY, outer, square, bg, z);
        });
        return Loc.Format("Retouch.Outline.Result", count, background, Loc.ColorName(vm.Palette[background]), changed);
    }

    private string UpdatePixelPerfect()
    {
        // The options are read once from the controls and captured by the delegate.
        PixelPerfectOptions options = new(corners.IsChecked == true, bumps.IsChecked == true,
            isolated.IsChecked == true, (int)passes.Value);
        // The count returned by UpdateRetouch is what the summary reports as changed.
        int changed = vm.UpdateRetouch((src, dst, z) => Retouch.PixelPerfect(src, dst, options, z));
        return Loc.Format("Retouch.Changed", changed);
    }

    private string UpdateCleanUp()
    {
        int size = (int)groupSize.Value;
        bool diagonal = diagonals.IsChecked == true;
        int changed = vm.UpdateRetouch((src, dst, z) => Retouch.CleanUp(src, dst, size, diagonal, z));
        return Loc.Format("Retouch.CleanUp.Result", changed);
    }

    // ---- Builders ----

    private Slider SliderRow(string labelKey, int min, int max, int value, string unit)
    {
        Grid row = new() { Margin = new(0, 2, 0, 8) };
        row.ColumnDefinitions.Add(new() { Width = new(170) });
        row.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new() { Width = new(48) });
        TextBlock label = new()
        {
            Text = Loc.Get(labelKey),
            VerticalAlignment = VerticalAlignment.Center
        };
        // Snapping to ticks with a tick frequency of 1 keeps the value a whole number, so the
        // integer casts in the readout and the Update methods drop nothing.
        Slider slider = new()
        {
            Style = (Style)FindResource("LevelSlider"),
            Minimum = min,
            Maximum = max,
            Value = value,
            SmallChange = 1,
            LargeChange = 1,
            TickFrequency = 1,
            IsSnapToTickEnabled = true,
            VerticalAlignment = VerticalAlignment.Center
        };
        // The box reads the value back as it moves, so the steps stay visible.
        TextBlock shown = new()
        {
            Text = value + unit,
            FontWeight = System.Windows.FontWeights.SemiBold,
            TextAlignment = System.Windows.TextAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        // Each move refreshes the readout first, then the preview.
        slider.ValueChanged += (_, _) =>
        {
            shown.Text = (int)slider.Value + unit;
            Update();
        };
        Grid.SetColumn(slider, 1);
        Grid.SetColumn(shown, 2);
        row.Children.Add(label);
        row.Children.Add(slider);
        row.Children.Add(shown);
        Body.Children.Add(row);
        return slider;
    }

    private CheckBox Check(string key, bool value)
    {
        CheckBox box = new()
        {
            Content = Loc.Get(key),
            IsChecked = value,
            Margin = new(0, 2, 0, 8)
        };
        // Click fires on user toggles but not on setting IsChecked in code, so initial values set
        // here cause no Update.
        box.Click += (_, _) => Update();
        Body.Children.Add(box);
        return box;
    }

    /// <summary>
    /// The bottom margin is a parameter so callers set the gap below the hint.
    /// </summary>
    private TextBlock Hint(string text, double bottom) => new()
    {
        Text = text,
        TextWrapping = System.Windows.TextWrapping.Wrap,
        MaxWidth = 430,
        HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
        FontSize = 11.5,
        Foreground = (System.Windows.Media.Brush)FindResource("Brush.TextMuted"),
        Margin = new(0, 0, 0, bottom)
    };

    /// <summary>
    /// Static, so it looks the style up through the application rather than the window.
    /// </summary>
    private static TextBlock Section(string key) => new()
    {
        Text = Loc.Get(key),
        Style = (Style)Application.Current.FindResource("Text.Section"),
        Margin = new(0, 0, 0, 6)
    };

    /// <summary>
    /// Both cards share the group "RetouchZone", so checking one unchecks the other.
    /// </summary>
    private RadioButton Card(string titleKey, string detail)
    {
        StackPanel panel = new();
        panel.Children.Add(new TextBlock
        {
            Text = Loc.Get(titleKey),
            FontWeight = System.Windows.FontWeights.SemiBold,
            FontSize = 13
        });
        panel.Children.Add(new TextBlock
        {
            Text = detail,
            FontSize = 11.5,
            TextWrapping = System.Windows.TextWrapping.Wrap,
            Foreground = (System.Windows.Media.Brush)FindResource("Brush.TextMuted"),
            Margin = new(0, 3, 0, 0)
        });
        return new RadioButton
        {
            GroupName = "RetouchZone",
            Style = (Style)FindResource("Card"),
            Content = panel,
            Width = 210
        };
    }
}
