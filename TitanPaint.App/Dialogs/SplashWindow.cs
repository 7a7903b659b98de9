/*
 * Opens the application with a startup screen: a gradient logo header that can drag the borderless
 * window, a tagline, a format picker seeded with the given machine and screen format, Start and
 * Quit buttons, and a footer. Start sets DialogResult to true and Quit sets it to false, so the
 * window is meant for ShowDialog, and either button ends it. After it returns, the caller reads
 * the choice through Machine and Format, which pass through to the picker.
 */
using System.Windows.Input;
using TitanPaint.App.Services;
using TitanPaint.App.Views;
using TitanPaint.Core.Hardware;

namespace TitanPaint.App.Dialogs;

/// <summary>
/// The screen the application opens on: the logo, then the choice of machine and screen format
/// before starting.
/// </summary>
public sealed class SplashWindow : Window
{
    private readonly FormatPicker picker;

    public SplashWindow(MachineKind machine, ScreenFormat format)
    {
        Style = (Style)FindResource("DialogWindow");
        ShowInTaskbar = true;
        Title = "TITAN Paint";
        WindowStartupLocation = WindowStartupLocation.CenterScreen;

        Border panel = new()
        {
            CornerRadius = new(12, 12, 0, 0),
            Padding = new(40, 34, 40, 22),
            // Sitting behind the logo so it reads as the title screen rather than one more window.
            Background = new System.Windows.Media.RadialGradientBrush(
                System.Windows.Media.Color.FromRgb(0x3A, 0x22, 0x66),
                System.Windows.Media.Color.FromRgb(0x16, 0x0F, 0x2A))
            {
                GradientOrigin = new System.Windows.Point(0.5, 0.15),
                Center = new System.Windows.Point(0.5, 0.3),
                RadiusX = 0.8,
                RadiusY = 1.1
            },
            Child = new TitanLogo { HorizontalAlignment = System.Windows.HorizontalAlignment.Center }
        };
        // DragMove is called only while the left button is down, since WPF throws when it is
        // called otherwise.
        panel.MouseLeftButtonDown += (_, e) =>
        {
            if (e.ButtonState == MouseButtonState.Pressed)
            {
                DragMove();
            }
        };

        TextBlock tagline = new()
        {
            Text = Loc.Get("About.Tagline"),
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            Foreground = (System.Windows.Media.Brush)FindResource("Brush.TextMuted"),
            Margin = new(0, 14, 0, 2)
        };

        // The picker holds the choice that Machine and Format read.
        picker = new FormatPicker(machine, format)
        {
            Margin = new(36, 0, 36, 0),
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center
        };

        // IsDefault lets Enter trigger Start.
        Button start = new()
        {
            Content = Loc.Get("Splash.Start"),
            Style = (Style)FindResource("Btn.Accent"),
            IsDefault = true,
            MinWidth = 150,
            Height = 36,
            Margin = new(0, 0, 10, 0)
        };
        start.Click += (_, _) => DialogResult = true;
        // IsCancel lets Escape trigger Quit and itself sets DialogResult to false.
        Button quit = new()
        {
            Content = Loc.Get("Menu.File.Quit"),
            IsCancel = true,
            MinWidth = 96,
            Height = 36
        };
        quit.Click += (_, _) => DialogResult = false;

        StackPanel buttons = new()
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            Margin = new(0, 20, 0, 0)
        };
        buttons.Children.Add(start);
        buttons.Children.Add(quit);

        Border footer = new()
        {
            Background = (System.Windows.Media.Brush)FindResource("Brush.PanelRaised"),
            CornerRadius = new(0, 0, 12, 12),
            Padding = new(0, 11, 0, 12),
            Margin = new(0, 22, 0, 0),
            Child = new TextBlock
            {
                Text = "2026 - TITAN (QuameZa)",
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                Foreground = (System.Windows.Media.Brush)FindResource("Brush.TextMuted"),
                FontSize = 12
            }
        };

        StackPanel column = new();
        column.Children.Add(panel);
        column.Children.Add(tagline);
        column.Children.Add(picker);
        column.Children.Add(buttons);
        column.Children.Add(footer);

        // The whole column sits in one frame styled as the dialog's border.
        Border root = new() { Style = (Style)FindResource("DialogFrame"), Child = column };
        Content = root;
    }

    /// <summary>
    /// The machine the screen emulates.
    /// </summary>
    public MachineKind Machine => picker.Machine;

    /// <summary>
    /// The chosen screen format.
    /// </summary>
    public ScreenFormat Format => picker.Format;
}
