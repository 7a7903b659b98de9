/*
 * Turns a decoded RGB image into an indexed screen page and previews it before the page is
 * replaced. The radio groups and six adjustment sliders together form the ImportOptions passed to
 * ImageConverter.Convert. Each Update converts the source again, stores the outcome in Result and
 * ResultPalette, and renders a real-aspect preview inside a frame painted with the border colour.
 * Radio changes update at once. Slider changes are coalesced by a 90 ms timer, and Closing flushes
 * any pending tick so Result matches the controls at the moment of closing.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using TitanPaint.App.Services;
using TitanPaint.Core.Hardware;
using TitanPaint.Core.Imaging;

namespace TitanPaint.App.Dialogs;

/// <summary>Preview of an image import with palette-mapping options.</summary>
public sealed class ImportDialog : DialogBase
{
    /// <summary>
    /// Fixed preview width in device-independent units; the preview height and the border padding
    /// are both derived from it.
    /// </summary>
    const double PreviewWidth = 512;
    /// <summary>
    /// Keeps the caller's array reference; every Update reads it again rather than a copy.
    /// </summary>
    private readonly int[] source;
    private readonly int sourceWidth, sourceHeight;
    private readonly ScreenFormat format;
    private readonly Palette projectPalette;
    private readonly Image preview = new() { Stretch = Stretch.Fill };
    private readonly TextBlock info = new()
    {
        TextWrapping = TextWrapping.Wrap,
        FontSize = 12,
        MaxWidth = PreviewWidth + 32,
        HorizontalAlignment = HorizontalAlignment.Left,
    };
    /// <summary>
    /// Padding holds the scaled border sizes, and Update paints the background in the palette's
    /// border colour.
    /// </summary>
    private readonly Border previewFrame;
    /// <summary>
    /// All six sliders come from AdjustSlider, so they share the ImageAdjust range, start at 0 and
    /// step by 1.
    /// </summary>
    private readonly Slider brightness = AdjustSlider();
    private readonly Slider contrast = AdjustSlider();
    private readonly Slider saturation = AdjustSlider();
    private readonly Slider red = AdjustSlider();
    private readonly Slider green = AdjustSlider();
    private readonly Slider blue = AdjustSlider();
    /// <summary>
    /// The palette group has only two visible choices; its third slot is discarded at construction.
    /// </summary>
    private readonly RadioButton fit, stretch, actual;
    private readonly RadioButton keep, optimal;
    private readonly RadioButton none, diffusion, ordered;
    /// <summary>
    /// Created lazily by ScheduleUpdate on the first slider change, so it stays null if no slider
    /// is ever moved.
    /// </summary>
    private DispatcherTimer? adjustTimer;

    /// <summary>Shows the preview; the result and palette are on <see cref="ImportDialog.Result"/> after OK.</summary>
    public ImportDialog(Window owner, string path, int[] pixels, int width, int height,
        ScreenFormat format, Palette palette, string pageName)
        : base(owner, Loc.Get("Import.Title"))
    {
        source = pixels;
        sourceWidth = width;
        sourceHeight = height;
        this.format = format;
        projectPalette = palette;

        Body.Children.Add(new TextBlock
        {
            Text = Loc.Format("Import.Source", Path.GetFileName(path), width, height),
            Foreground = (System.Windows.Media.Brush)FindResource("Brush.TextMuted"),
            Margin = new Thickness(0, 0, 0, 10),
        });

        // Preview sized as the displayed screen, framed by the border.
        double latticeAspect = (double)(format.Height * ScreenModeInfo.PixelHeightUnits) / (format.Width * ScreenModeInfo.PixelWidthUnits(format.Mode));
        // Nearest-neighbour scaling keeps each converted pixel a sharp block instead of blurring
        // neighbouring inks.
        RenderOptions.SetBitmapScalingMode(preview, BitmapScalingMode.NearestNeighbor);
        preview.Width = PreviewWidth;
        // Height follows the displayed screen's aspect; for example, a 160 by 200 lattice with
        // width units 4 and height units 2 gives 400/640 = 0.625, so a 320-unit-high preview.
        preview.Height = Math.Round(PreviewWidth * latticeAspect);
        // Preview units per horizontal screen unit, which is also used to convert each border size
        // into padding around the image.
        double previewScale = PreviewWidth / (format.Width * ScreenModeInfo.PixelWidthUnits(format.Mode));
        previewFrame = new Border
        {
            Padding = new Thickness(format.BorderWidthUnits * previewScale, format.BorderTopUnits * previewScale,
                format.BorderWidthUnits * previewScale, format.BorderBottomUnits * previewScale),
            HorizontalAlignment = HorizontalAlignment.Center,
            Child = preview,
        };
        Body.Children.Add(previewFrame);

        Grid options = new() { Margin = new Thickness(0, 14, 0, 0) };
        // Three auto-width columns, one for each option group built below.
        for (int column = 0; column < 3; column++) options.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        (fit, stretch, actual) = Group(options, 0, "Import.Placement", "Import.Fit", "Import.Stretch", "Import.Actual");
        (keep, optimal, _) = Group(options, 1, "Import.PaletteSection", "Import.Keep", "Import.Optimal", null);
        (none, diffusion, ordered) = Group(options, 2, "Import.DitherSection", "Import.None",
            "Import.FloydSteinberg", "Import.Ordered");
        Body.Children.Add(options);
        Body.Children.Add(BuildAdjustments());
        info.Margin = new Thickness(0, 12, 0, 0);
        Body.Children.Add(info);
        Body.Children.Add(new TextBlock
        {
            Text = Loc.Format("Import.Replace", pageName),
            Foreground = (System.Windows.Media.Brush)FindResource("Brush.AccentBright"),
            FontSize = 12,
            Margin = new Thickness(0, 6, 0, 0),
        });

        // Default placement: actual size when the source matches the screen, otherwise fit.
        (width == format.Width && height == format.Height ? actual : fit).IsChecked = true;
        // Defaults are an optimal palette with no dithering, so the first preview uses the
        // converter's own palette choice.
        optimal.IsChecked = true;
        none.IsChecked = true;
        // Only Checked is handled, because checking one radio unchecks its group partner, so each
        // choice triggers a single Update.
        foreach (RadioButton radio in new[] { fit, stretch, actual, keep, optimal, none, diffusion, ordered })
            radio.Checked += (_, _) => Update();
        // Running once here means Result and ResultPalette are set even if the dialog closes
        // without any change.
        Update();
        // Closing commits the dialog result immediately. Flush any deferred slider change first,
        // otherwise sliding and pressing OK leaves Result stuck on the pre-slider adjust.
        Closing += (_, _) =>
        {
            // A running timer means a slider change has not been converted yet; stopping it
            // prevents a second, late Update after close.
            if (adjustTimer?.IsEnabled == true)
            {
                adjustTimer.Stop();
                Update();
            }
        };
        AddButton(Loc.Get("Common.Cancel"), false, false, true);
        AddButton(Loc.Get("Import.Button"), true, true, false);
    }

    /// <summary>Converted page and title palette (valid after OK).</summary>
    public IndexedImage Result { get; private set; } = null!;
    /// <summary>Title palette of the imported page.</summary>
    public Palette ResultPalette { get; private set; } = null!;

    /// <summary>
    /// Built fresh on each read from the radio states; Fit and None are the fallbacks when neither
    /// alternative is checked.
    /// </summary>
    private ImportOptions Options => new(
        actual.IsChecked == true ? ImportScale.Actual : stretch.IsChecked == true ? ImportScale.Stretch : ImportScale.Fit,
        optimal.IsChecked == true ? ImportPalette.Optimal : ImportPalette.Keep,
        diffusion.IsChecked == true ? ImportDither.FloydSteinberg : ordered.IsChecked == true ? ImportDither.Ordered : ImportDither.None,
        Adjust);

    /// <summary>Colour adjustment set in the Adjust group</summary>
    public ImageAdjust Adjust => new((int)Math.Round(brightness.Value), (int)Math.Round(contrast.Value),
        (int)Math.Round(saturation.Value), (int)Math.Round(red.Value), (int)Math.Round(green.Value), (int)Math.Round(blue.Value));

    /// <summary>
    /// Math.Round defaults to banker's rounding, so a slider at 2.5 shows 2 and 3.5 shows 4,
    /// matching the values in Adjust.
    /// </summary>
    private static int Value(Slider slider) => (int)Math.Round(slider.Value);

    /// <summary>Restores previously chosen adjustment values (for the project's per-page memory).</summary>
    public void SetAdjust(ImageAdjust adjust)
    {
        // Each assignment raises ValueChanged and schedules the timer, so the timer is stopped
        // below and one synchronous Update is run instead.
        brightness.Value = adjust.Brightness; contrast.Value = adjust.Contrast; saturation.Value = adjust.Saturation;
        red.Value = adjust.Red; green.Value = adjust.Green; blue.Value = adjust.Blue;
        adjustTimer?.Stop();
        Update();
    }

    private UIElement BuildAdjustments()
    {
        StackPanel section = new() { Margin = new Thickness(0, 10, 0, 0) };
        DockPanel header = new() { Margin = new Thickness(0, 0, 0, 6) };
        Button reset = new() { Content = Loc.Get("Import.AdjustReset"), Padding = new Thickness(10, 2, 10, 3), FontSize = 12 };
        // Reset relies on each slider's ValueChanged, so the six changes collapse into a single
        // deferred Update.
        reset.Click += (_, _) =>
        {
            foreach (Slider s in new[] { brightness, contrast, saturation, red, green, blue }) s.Value = 0;
        };
        DockPanel.SetDock(reset, Dock.Right);
        header.Children.Add(reset);
        header.Children.Add(new TextBlock
        {
            Text = Loc.Get("Import.AdjustSection"),
            Style = (Style)System.Windows.Application.Current.FindResource("Text.Section"),
            VerticalAlignment = VerticalAlignment.Center,
        });
        section.Children.Add(header);

        Grid grid = new();
        // Columns are label, stretching slider, 40-unit value readout, a 24-unit gap, then the
        // same three again for the colour channels.
        foreach (GridLength width in new[] { GridLength.Auto, new GridLength(1, GridUnitType.Star), new GridLength(40),
            new GridLength(24), GridLength.Auto, new GridLength(1, GridUnitType.Star), new GridLength(40) })
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = width });
        for (int r = 0; r < 3; r++) grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(30) });
        Row(grid, 0, 0, "Import.Brightness", brightness);
        Row(grid, 1, 0, "Import.Contrast", contrast);
        Row(grid, 2, 0, "Import.Saturation", saturation);
        // The colour channel sliders get a track tinted in their own channel.
        Row(grid, 0, 4, "Import.Red", red, Color.FromRgb(0x8A, 0x1E, 0x2A));
        Row(grid, 1, 4, "Import.Green", green, Color.FromRgb(0x1E, 0x6E, 0x34));
        Row(grid, 2, 4, "Import.Blue", blue, Color.FromRgb(0x24, 0x3C, 0x96));
        section.Children.Add(grid);
        return section;
    }

    private void Row(Grid grid, int row, int column, string labelKey, Slider slider, Color? track = null)
    {
        TextBlock label = new() { Text = Loc.Get(labelKey), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 12, 0) };
        TextBlock value = new()
        {
            Text = "0",
            VerticalAlignment = VerticalAlignment.Center,
            TextAlignment = TextAlignment.Right,
            FontFamily = (FontFamily)FindResource("Font.Mono"),
            Foreground = (System.Windows.Media.Brush)FindResource("Brush.TextMuted"),
        };
        // Only the channel sliders pass a tint; the others keep the style's track.
        if (track is { } tint) slider.Background = new SolidColorBrush(tint);
        slider.VerticalAlignment = VerticalAlignment.Center;
        slider.ToolTip = Loc.Get("Import.AdjustHint");
        // Double-clicking resets one slider, which goes through ValueChanged and the debounce like
        // a drag.
        slider.MouseDoubleClick += (_, _) => slider.Value = 0;
        slider.ValueChanged += (_, _) =>
        {
            int rounded = Value(slider);
            // Positive values get an explicit sign: 5 shows "+5", -3 shows "-3" and 0 shows "0".
            value.Text = rounded > 0 ? "+" + rounded : rounded.ToString();
            value.Foreground = (System.Windows.Media.Brush)FindResource(rounded == 0 ? "Brush.TextMuted" : "Brush.AccentBright");
            ScheduleUpdate();
        };
        // The label, slider and readout fill three consecutive columns starting at the given
        // column, 0 for the left block and 4 for the right.
        foreach ((UIElement element, int c) in new (UIElement, int)[] { (label, column), (slider, column + 1), (value, column + 2) })
        {
            Grid.SetRow(element, row);
            Grid.SetColumn(element, c);
            grid.Children.Add(element);
        }
    }

    /// <summary>
    /// Static because it runs from the field initializers, so styles are looked up on the
    /// application, not on this window.
    /// </summary>
    private static Slider AdjustSlider() => new()
    {
        Style = (Style)System.Windows.Application.Current.FindResource("LevelSlider"),
        Minimum = ImageAdjust.Min, Maximum = ImageAdjust.Max, Value = 0,
        SmallChange = 1, LargeChange = 10, TickFrequency = 1,
    };

    /// <summary>Conversion is heavy work, so slider drags are coalesced onto one pass per pause.</summary>
    private void ScheduleUpdate()
    {
        if (adjustTimer is null)
        {
            adjustTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(90) };
            adjustTimer.Tick += (_, _) =>
            {
                adjustTimer.Stop();
                Update();
            };
        }
        // Restarting pushes the tick 90 ms past the latest change, so a continuous drag converts
        // only once it pauses.
        adjustTimer.Stop();
        adjustTimer.Start();
    }

    /// <summary>Re-converts with the current options and refreshes the preview.</summary>
    private void Update()
    {
        (IndexedImage result, Palette resultPalette) = ImageConverter.Convert(source, sourceWidth, sourceHeight, format, projectPalette, Options);
        // Overwritten by every Update, so after OK these hold the conversion shown in the last
        // preview.
        Result = result;
        ResultPalette = resultPalette;
        // The dialog preview is always the real-aspect image in the reference profile.
        (int scaleX, int scaleY) = ImageRenderer.RealAspectScale(format.Mode);
        (int previewWidth, int previewHeight, int[] realPixels) = ImageRenderer.RenderScaled(result, resultPalette,
            DisplayProfile.Reference, scaleX, scaleY);
        preview.Source = ImageFiles.ToBitmap(realPixels, previewWidth, previewHeight);
        // The frame shows the border ink from the converted palette, so it changes as the palette
        // choice changes.
        Rgb24 border = resultPalette.Border.DisplayRgb;
        previewFrame.Background = new SolidColorBrush(Color.FromRgb(border.R, border.G, border.B));
        // The classic CPC has 27 selectable inks; the other machine kind is given 4096.
        int inkLimit = resultPalette.Machine == MachineKind.Classic ? HardwareColor.ClassicColorCount : 4096;
        // The optimal text reports the mode's ink count against the machine's ink limit; the keep
        // text reports the ink count only.
        info.Text = Options.Palette == ImportPalette.Optimal
            ? Loc.Format("Import.OptimalInfo", format.InkCount, inkLimit)
            : Loc.Format("Import.KeepInfo", format.InkCount);
    }

    /// <summary>One titled option column of the dialog — radios stack vertically so long labels keep their room.</summary>
    private static (RadioButton A, RadioButton B, RadioButton C) Group(Grid grid, int column, string titleKey,
        string a, string b, string? c)
    {
        // Only the first two columns get a right margin, separating them from the next one.
        StackPanel panel = new() { Margin = new Thickness(0, 0, column < 2 ? 18 : 0, 0) };
        panel.Children.Add(new TextBlock
        {
            Text = Loc.Get(titleKey),
            Style = (Style)System.Windows.Application.Current.FindResource("Text.Section"),
            Margin = new Thickness(0, 0, 0, 6),
        });
        // The title key makes the three groups distinct from one another, so choosing a placement
        // never clears a dither choice.
        string group = titleKey + Guid.NewGuid().ToString("N"); // unique per dialog instance
        RadioButton Option(string key)
        {
            RadioButton radio = new()
            {
                GroupName = group,
                Style = (Style)System.Windows.Application.Current.FindResource("Card"),
                Content = new TextBlock { Text = Loc.Get(key), FontSize = 12.5 },
                Width = 150,
                Margin = new Thickness(0, 0, 0, 6),
            };
            panel.Children.Add(radio);
            return radio;
        }
        RadioButton first = Option(a), second = Option(b);
        // When there is no third label, a detached RadioButton stands in, so the tuple is never
        // null; it is not in any panel and never appears.
        RadioButton third = c is null ? new RadioButton() : Option(c);
        Grid.SetColumn(panel, column);
        grid.Children.Add(panel);
        return (first, second, third);
    }
}
