using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using TitanPaint.App.Services;
using TitanPaint.Core.Codecs;
using TitanPaint.Core.Hardware;

namespace TitanPaint.App.Dialogs;

/// <summary>Shows the ready-made BASIC line establishing a title's ink palette, with a copy button.</summary>
public sealed class BasicLineDialog : DialogBase
{
    public BasicLineDialog(Window owner, Palette palette, ScreenMode mode) : base(owner, Loc.Get("Basic.Title"))
    {
        // The BASIC ink line exists only for the classic CPC; other machines get a notice and a single
        // close button.
        if (palette.Machine != MachineKind.Classic)
        {
            Body.Children.Add(Paragraph(Loc.Get("Basic.PlusUnavailable"), 460));
            AddButton(Loc.Get("Common.Close"), true, true, true);
            return;
        }
        string line = BasicPaletteText.InkLine(palette, mode);
        Body.Children.Add(Paragraph(Loc.Get("Basic.Intro"), 460));
        TextBox box = new()
        {
            Text = line,
            IsReadOnly = true,
            TextWrapping = TextWrapping.Wrap,
            FontFamily = (FontFamily)FindResource("Font.Mono"),
            FontSize = 13,
            Width = 560,
            Margin = new Thickness(0, 12, 0, 0),
        };
        // Selecting everything on focus lets the user copy the whole line with one keystroke from
        // the read-only box.
        box.GotFocus += (_, _) => box.SelectAll();
        Body.Children.Add(box);

        AddButton(Loc.Get("Common.Close"), false, false, true);
        Button copy = AddButton(Loc.Get("Basic.Copy"), true, true, null);
        copy.Click += (_, _) =>
        {
            // Copies the same text shown in the box, built once when the dialog opens.
            Clipboard.SetText(line);
            copy.Content = Loc.Get("Basic.Copied");
            // Restores the button label after a moment.
            DispatcherTimer timer = new() { Interval = TimeSpan.FromSeconds(1.5) };
            timer.Tick += (_, _) =>
            {
                copy.Content = Loc.Get("Basic.Copy");
                // Stopped after its first tick so the timer fires once.
                timer.Stop();
            };
            timer.Start();
        };
    }
}
