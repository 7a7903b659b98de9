using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using TitanPaint.App.Services;

namespace TitanPaint.App.Dialogs;

/// <summary>About dialog — application logo, version, credits and copyright.</summary>
public sealed class AboutDialog : DialogBase
{
    public AboutDialog(Window owner) : base(owner, Loc.Get("Menu.Help.About"))
    {
        // Falls back to version 0.0 when the assembly carries no version, so the formatting below
        // never dereferences null; only Major, Minor and Build are shown, e.g. 1.4.2 for an
        // assembly version of 1.4.2.0.
        var version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version ?? new Version(0, 0);
        var header = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 14) };
        // The resource is cast to FrameworkElement so its Width and Height can be set; both are
        // forced to 56 so the logo fits the header row.
        var logo = (FrameworkElement)FindResource("Icon.Logo");
        logo.Width = logo.Height = 56;
        header.Children.Add(logo);
        var title = new StackPanel { Margin = new Thickness(16, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
        title.Children.Add(new TextBlock
        {
            Text = "TITAN Paint",
            FontSize = 24,
            FontWeight = FontWeights.Bold,
            Foreground = (Brush)FindResource("Brush.AccentGradient"),
        });
        title.Children.Add(new TextBlock { Text = Loc.Get("About.Tagline"), Foreground = (Brush)FindResource("Brush.TextMuted") });
        header.Children.Add(title);
        Body.Children.Add(header);
        Body.Children.Add(new TextBlock { Text = Loc.Format("About.Version", $"{version.Major}.{version.Minor}.{version.Build}"), Margin = new Thickness(0, 0, 0, 8) });
        var credits = Paragraph(Loc.Get("About.Credits"), 420);
        credits.FontStyle = FontStyles.Italic;
        credits.Foreground = (Brush)FindResource("Brush.AccentBright");
        Body.Children.Add(credits);
        Body.Children.Add(new TextBlock { Text = "2026 - TITAN (Alex Martin)", Foreground = Brushes.White, Margin = new Thickness(0, 8, 0, 0) });
        // The one Close button takes all three roles at once: accept, default and cancel.
        AddButton(Loc.Get("Common.Close"), accept: true, isDefault: true, isCancel: true);
    }
}
