/*
 * Edits one retouch tool: two sliders push brush width and height to the view model on every
 * change, and for the shade and darken tools radio cards switch between whole-image and zone mode,
 * a button shades everything at once, and a status box shows the mode, the zone size and the last
 * count ShadeAll returned. The view model stays the source of truth: its events refresh the status
 * or close the window when another tool is picked, and closing unhooks both handlers.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using TitanPaint.App.Services;
using TitanPaint.App.ViewModels;

namespace TitanPaint.App.Dialogs;

/// <summary>
/// Controls for the retouch brush tools: brush size, and whether the tool
/// works on the whole image or on a chosen zone.
/// </summary>
public sealed class RetouchBrushWindow : DialogBase
{
    private readonly MainViewModel vm;
    /// <summary>
    /// Captured at construction so the window keeps editing this tool even after the view model's
    /// Tool changes; OnToolChanged compares against it.
    /// </summary>
    private readonly ToolKind tool;
    private readonly Slider widthSlider;
    private readonly Slider heightSlider;
    /// <summary>
    /// These three stay null unless BuildZone runs, which is only for the shade and darken tools;
    /// ShowStatus checks for that.
    /// </summary>
    private RadioButton whole = null!;
    private RadioButton zone = null!;
    private Button redraw = null!;
    private readonly TextBlock status = new() { FontSize = 12, TextWrapping = TextWrapping.Wrap };
    /// <summary>
    /// Text of the last whole-image shading result; cleared whenever the mode changes or a new zone
    /// appears, so a stale count is not shown against a different target.
    /// </summary>
    private string? lastResult;
    /// <summary>
    /// True while ShowStatus sets a radio card from the view model, so the Checked handlers do not
    /// send that same change back through SetBrushZoneMode.
    /// </summary>
    private bool syncing;

    /// <summary>
    /// The title is the localised tool name with any trailing ellipsis removed.
    /// </summary>
    public RetouchBrushWindow(Window owner, MainViewModel vm) : base(owner, Loc.Get("Retouch." + vm.Tool).TrimEnd('…'))
    {
        this.vm = vm;
        tool = vm.Tool;
        ShowInTaskbar = false;

        // Both sliders start from the sizes the view model already stores for this tool.
        var (width, height) = vm.RetouchBrushSize(tool);
        var sizes = new Grid();
        sizes.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        sizes.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(220) });
        sizes.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(52) });
        widthSlider = AddRow(sizes, 0, Loc.Get("Grid.Width"), width);
        heightSlider = AddRow(sizes, 1, Loc.Get("Grid.Height"), height);
        Body.Children.Add(sizes);
        // Only the shading tools work on a zone; the sponge has the sizes alone.
        if (tool is ToolKind.Shade or ToolKind.Darken) BuildZone();

        AddButton(Loc.Get("Common.Close"), isCancel: true).Click += (_, _) => Close();

        vm.PropertyChanged += OnToolChanged;
        // The view model outlives the window, so both handlers go when it closes.
        Closed += (_, _) =>
        {
            vm.PropertyChanged -= OnToolChanged;
            vm.RetouchZoneChanged -= OnZoneChanged;
        };
    }

    private void BuildZone()
    {
        Body.Children.Add(new TextBlock { Text = Loc.Get("Retouch.Zone"), Style = (Style)Application.Current.FindResource("Text.Section"), Margin = new Thickness(0, 16, 0, 6) });
        var choice = new StackPanel { Orientation = Orientation.Horizontal };
        whole = Card("Retouch.Whole", Loc.Get("Retouch.Brush.WholeDetail"));
        zone = Card("Retouch.ZoneChosen", Loc.Get("Retouch.Brush.ZoneDetail"));
        whole.IsChecked = !vm.BrushZoneMode;
        zone.IsChecked = vm.BrushZoneMode;
        whole.Checked += (_, _) => { if (!syncing) { lastResult = null; vm.SetBrushZoneMode(false); } };
        zone.Checked += (_, _) => { if (!syncing) { lastResult = null; vm.SetBrushZoneMode(true); } };
        choice.Children.Add(whole);
        choice.Children.Add(zone);
        Body.Children.Add(choice);

        var actions = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 12, 0, 0) };
        var shadeButton = new Button { Content = Loc.Get(tool == ToolKind.Darken ? "Retouch.Darken.All" : "Retouch.Shade.All"), Padding = new Thickness(14, 5, 14, 5), Margin = new Thickness(0, 0, 8, 0) };
        shadeButton.Click += (_, _) =>
        {
            // Ignored while a zone is still being drawn; otherwise the count returned by ShadeAll
            // is formatted into the result line, e.g. 120 fills the "Retouch.Brush.Changed" text.
            if (vm.IsDrawingZone) return;
            var changed = vm.ShadeAll(tool);
            lastResult = Loc.Format("Retouch.Brush.Changed", changed);
            ShowStatus();
        };
        redraw = new Button { Content = Loc.Get("Retouch.Brush.Redraw"), Padding = new Thickness(14, 5, 14, 5) };
        // Re-selects zone mode through the view model and drops the previous result.
        redraw.Click += (_, _) => { lastResult = null; vm.SetBrushZoneMode(true); };
        actions.Children.Add(shadeButton);
        actions.Children.Add(redraw);
        Body.Children.Add(actions);

        Body.Children.Add(new Border
        {
            Background = (Brush)FindResource("Brush.PanelRaised"),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(14, 8, 14, 8),
            Margin = new Thickness(0, 12, 0, 0),
            Child = status,
        });
        // Subscribed only here, so a sponge window never hears zone changes; the Closed handler
        // removes it either way, and removing a handler that was never added is harmless.
        vm.RetouchZoneChanged += OnZoneChanged;
        ShowStatus();
    }

    private void OnZoneChanged(object? sender, EventArgs e)
    {
        // A new zone invalidates the previous result, while a zone cleared to null leaves it in
        // place.
        if (vm.RetouchZone != null) lastResult = null;
        ShowStatus();
    }

    private void ShowStatus()
    {
        // Without the zone controls, as for the sponge, there is nothing to update.
        if (whole == null || redraw == null) return;
        syncing = true;
        (vm.BrushZoneMode ? zone : whole).IsChecked = true;
        syncing = false;
        redraw.Visibility = vm.BrushZoneMode ? Visibility.Visible : Visibility.Collapsed;
        // Three cases: whole-image mode; zone mode with a zone, showing its size (a 24 by 16 zone
        // fills "Retouch.InZone" with 24 and 16); zone mode with no zone yet, asking for one to be
        // drawn.
        var text = !vm.BrushZoneMode ? Loc.Get("Retouch.InWhole")
            : vm.RetouchZone is { } bounds ? Loc.Format("Retouch.InZone", bounds.Width, bounds.Height)
            : Loc.Get("Retouch.Brush.DrawZone");
        status.Text = lastResult == null ? text : text + "\n" + lastResult;
    }

    private RadioButton Card(string titleKey, string detail)
    {
        var content = new StackPanel();
        content.Children.Add(new TextBlock { Text = Loc.Get(titleKey), FontWeight = FontWeights.SemiBold, FontSize = 13 });
        content.Children.Add(new TextBlock { Text = detail, FontSize = 11.5, TextWrapping = TextWrapping.Wrap, Foreground = (Brush)FindResource("Brush.TextMuted"), Margin = new Thickness(0, 3, 0, 0) });
        // The shared GroupName makes the two cards mutually exclusive.
        return new RadioButton { GroupName = "BrushZone", Style = (Style)FindResource("Card"), Content = content, Width = 200 };
    }

    /// <summary>A labelled slider row with a numeric read-out.</summary>
    private Slider AddRow(Grid grid, int row, string text, int value)
    {
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        var label = new TextBlock
        {
            Text = text,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, row == 0 ? 0 : 8, 14, 0),
        };
        // Snapping to ticks of 1 keeps the value a whole number from 1 up to the core retouch
        // maximum, so the int casts below lose nothing.
        var slider = new Slider
        {
            Style = (Style)FindResource("LevelSlider"),
            Minimum = 1,
            Maximum = Core.Tools.Retouch.MaxBrushSize,
            SmallChange = 1,
            LargeChange = 1,
            TickFrequency = 1,
            IsSnapToTickEnabled = true,
            Value = value,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, row == 0 ? 0 : 8, 0, 0),
        };
        // The read-out reuses the slider's margin so the three cells of each row line up.
        var shown = new TextBlock
        {
            FontWeight = FontWeights.SemiBold,
            TextAlignment = TextAlignment.Right,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = slider.Margin,
        };
        void UpdateShown() => shown.Text = ((int)slider.Value) + " px";
        UpdateShown();
        // Either slider sends both current sizes, so the view model always receives a width and
        // height pair; the handler is attached after Value is set, so building the row does not
        // write back.
        slider.ValueChanged += (_, _) =>
        {
            vm.SetRetouchBrushSize(tool, (int)widthSlider.Value, (int)heightSlider.Value);
            UpdateShown();
        };
        foreach (var (element, column) in new[] { ((FrameworkElement)label, 0), (slider, 1), (shown, 2) })
        {
            Grid.SetRow(element, row);
            Grid.SetColumn(element, column);
            grid.Children.Add(element);
        }
        return slider;
    }

    /// <summary>The retouch tool this window edits.</summary>
    public ToolKind Tool => tool;

    protected override void OnEscape()
    {
        Close();
    }

    private void OnToolChanged(object? sender, PropertyChangedEventArgs e)
    {
        // A switch of the view model to any other tool closes the window, because its controls
        // apply only to the captured tool.
        if (e.PropertyName == nameof(MainViewModel.Tool) && vm.Tool != tool) Close();
    }
}
