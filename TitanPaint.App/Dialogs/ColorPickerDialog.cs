/*
 * Shows a colour picker whose layout depends on the machine of the starting colour: a grid of
 * numbered Classic swatches, or red, green and blue sliders for Plus colours. Selected starts as
 * the given colour and is what the caller reads once the dialog has closed. In the Classic layout,
 * clicking a swatch sets Selected and closes the dialog at once; in the Plus layout, every slider
 * move rebuilds Selected through UpdatePlus, and OK or Cancel closes the dialog. Swatch and
 * preview colours are drawn through the given DisplayProfile.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using TitanPaint.App.Rendering;
using TitanPaint.App.Services;
using TitanPaint.Core.Hardware;

namespace TitanPaint.App.Dialogs;

/// <summary>
/// Picks a colour. The Titan Classic's 27 colours are a fixed set, so that gets a grid
/// of swatches; Titan Plus colours are mixed freely, so it gets per-channel sliders
/// instead.
/// </summary>
public sealed class ColorPickerDialog : DialogBase
{
    private readonly DisplayProfile profile;
    /// <summary>
    /// Shared by both layouts: it holds the name and display RGB of a swatch in the Classic grid,
    /// and the ASIC word and display RGB in the Plus layout.
    /// </summary>
    private readonly TextBlock info = new() { FontSize = 12.5, Margin = new Thickness(0, 12, 0, 0) };
    /// <summary>
    /// Indexed 0 for red, 1 for green and 2 for blue, the same as values; both arrays are filled
    /// only by the Plus layout.
    /// </summary>
    private readonly Slider[] sliders = new Slider[3];
    private readonly TextBlock[] values = new TextBlock[3];
    private readonly Border preview = new() { Width = 96, Height = 96, CornerRadius = new CornerRadius(8) };

    public ColorPickerDialog(Window owner, string title, HardwareColor current, DisplayProfile profile) : base(owner, title)
    {
        this.profile = profile;
        // The Classic layout keeps this value unless a swatch is clicked; the Plus layout replaces
        // it as soon as UpdatePlus first runs.
        Selected = current;

        // Because the layout follows the starting colour, a Classic colour can only be replaced by
        // another Classic colour, and a Plus colour by a Plus colour.
        if (current.Machine == MachineKind.Classic)
            BuildClassic(current);
        else
            BuildPlus(current);
    }

    public HardwareColor Selected { get; private set; }

    private void BuildClassic(HardwareColor current)
    {
        Body.Children.Add(new TextBlock
        {
            Text = Loc.Get("Picker.ClassicHint"),
            Foreground = (Brush)FindResource("Brush.TextMuted"),
            FontSize = 12,
            Margin = new Thickness(0, 0, 0, 12),
        });

        // Cells fill the 9 by 3 grid left to right and then top to bottom, so colour 10 lands in
        // the second row, second column.
        var grid = new System.Windows.Controls.Primitives.UniformGrid { Columns = 9, Rows = 3 };
        for (int i = 0; i < HardwareColor.ClassicColorCount; i++)
        {
            var color = HardwareColor.Classic(i);
            // A transparent background, unlike no background, makes the whole cell receive mouse
            // events.
            var cell = new Grid
            {
                Width = 46,
                Height = 46,
                Margin = new Thickness(2),
                Cursor = Cursors.Hand,
                Background = Brushes.Transparent,
            };

            cell.Children.Add(new Rectangle { Fill = PageBitmap.ToBrush(color, profile), RadiusX = 5, RadiusY = 5 });
            // Black or white is chosen by ContrastBrush from the swatch's luminance, so the number
            // stays readable on both light and dark colours.
            cell.Children.Add(new TextBlock
            {
                Text = i.ToString(),
                FontSize = 12,
                FontWeight = FontWeights.SemiBold,
                Foreground = PageBitmap.ContrastBrush(color, profile),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            });

            // The ring marks the currently selected colour, and the one under the pointer.
            var ring = new Rectangle
            {
                Stroke = Brushes.White,
                StrokeThickness = 3,
                RadiusX = 5,
                RadiusY = 5,
                Visibility = Visibility.Hidden,
            };
            // The current colour keeps a permanent accent ring; any other colour only gets a white
            // ring while the pointer is over it.
            if (color == current)
            {
                ring.Visibility = Visibility.Visible;
                ring.Stroke = (Brush)FindResource("Brush.AccentBright");
            }
            cell.Children.Add(ring);

            cell.MouseEnter += (_, _) =>
            {
                if (color != current)
                    ring.Visibility = Visibility.Visible;
                ShowInfo(color);
            };
            cell.MouseLeave += (_, _) =>
            {
                // Only hover rings are hidden, so the current colour's accent ring stays; the info
                // line goes back to the current colour.
                if (color != current)
                    ring.Visibility = Visibility.Hidden;
                ShowInfo(current);
            };

            cell.MouseLeftButtonUp += (_, _) =>
            {
                Selected = color;
                // Setting DialogResult on a modal WPF window closes it, so a swatch click confirms
                // the choice and this layout only needs a Cancel button.
                DialogResult = true;
            };

            grid.Children.Add(cell);
        }

        Body.Children.Add(grid);
        Body.Children.Add(info);
        ShowInfo(current);

        AddButton(Loc.Get("Common.Cancel"), false, false, true);
    }

    private void BuildPlus(HardwareColor current)
    {
        Body.Children.Add(new TextBlock
        {
            Text = Loc.Get("Picker.PlusHint"),
            Foreground = (Brush)FindResource("Brush.TextMuted"),
            FontSize = 12,
            Margin = new Thickness(0, 0, 0, 14),
        });

        var row = new StackPanel { Orientation = Orientation.Horizontal };
        row.Children.Add(preview);

        var sliderColumn = new StackPanel { Margin = new Thickness(20, 0, 0, 0), Width = 300 };
        string[] names = ["Picker.Red", "Picker.Green", "Picker.Blue"];
        var tints = new[] { Color.FromRgb(255, 80, 112), Color.FromRgb(80, 224, 128), Color.FromRgb(96, 144, 255) };
        int[] startValues = [current.Red, current.Green, current.Blue];

        for (int ch = 0; ch < 3; ch++)
        {
            var line = new DockPanel { Margin = new Thickness(0, 0, 0, 10) };
            var label = new TextBlock { Text = Loc.Get(names[ch]), Width = 56, VerticalAlignment = VerticalAlignment.Center };
            values[ch] = new TextBlock { Width = 28, TextAlignment = TextAlignment.Right, VerticalAlignment = VerticalAlignment.Center, Style = (Style)FindResource("Text.Mono") };

            // Value is set before ValueChanged is attached, so no UpdatePlus runs while later
            // sliders are still null.
            sliders[ch] = new Slider
            {
                Style = (Style)FindResource("LevelSlider"),
                Value = startValues[ch],
                Background = new LinearGradientBrush(Colors.Black, tints[ch], 0),
                VerticalAlignment = VerticalAlignment.Center,
            };
            sliders[ch].ValueChanged += (_, _) => UpdatePlus();

            // The slider is added last and fills the width left between the label on the left and
            // the value on the right.
            DockPanel.SetDock(label, Dock.Left);
            DockPanel.SetDock(values[ch], Dock.Right);
            line.Children.Add(label);
            line.Children.Add(values[ch]);
            line.Children.Add(sliders[ch]);
            sliderColumn.Children.Add(line);
        }

        sliderColumn.Children.Add(info);
        row.Children.Add(sliderColumn);
        Body.Children.Add(row);

        // This first call fills the value labels, preview and info, and replaces Selected with a
        // Plus colour built from the slider values.
        UpdatePlus();
        AddButton(Loc.Get("Common.Cancel"), false, false, true);
        AddButton(Loc.Get("Common.Ok"), true, true, false);
    }

    private void UpdatePlus()
    {
        // The cast truncates a fractional slider position, so 127.8 becomes 127.
        int r = (int)sliders[0].Value;
        int g = (int)sliders[1].Value;
        int b = (int)sliders[2].Value;

        Selected = HardwareColor.Plus(r, g, b);
        values[0].Text = r.ToString();
        values[1].Text = g.ToString();
        values[2].Text = b.ToString();
        preview.Background = PageBitmap.ToBrush(Selected, profile);
        // The ASIC word is shown as four hex digits after an ampersand, so a word of 0x0F3A reads
        // &0F3A.
        info.Text = $"ASIC &{Selected.AsicWord:X4} · {Selected.DisplayRgb}";
    }

    /// <summary>
    /// Used only by the Classic grid, for the colour under the pointer or the current colour.
    /// </summary>
    private void ShowInfo(HardwareColor color) =>
        info.Text = $"{Loc.ColorName(color)} · {color.GetDisplayRgb(profile)}";
}
