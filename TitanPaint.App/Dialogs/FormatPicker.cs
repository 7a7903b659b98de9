/*
 * Lets the user pick a machine, a screen mode and a screen layout from three rows of card-styled
 * radio buttons, and exposes the choice through Machine and Format. The constructor builds the
 * rows, checks the cards that match the given machine and format, then hooks every card's Checked
 * event to UpdateTexts. UpdateTexts keeps the layout valid for the machine, because sprites are
 * offered only on the Plus, and rewrites the card details and the summary from ScreenFormat
 * values. Machine, Format and Layout hold no state of their own and are recomputed from the radio
 * states on each read.
 */
namespace TitanPaint.App.Dialogs;

using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using TitanPaint.App.Services;
using TitanPaint.Core.Hardware;

/// <summary>Reusable machine/screen-size chooser.</summary>
public sealed class FormatPicker : StackPanel
{
    private const double CardWidth = 190;
    private const double MachineCardWidth = 290;
    private readonly RadioButton[] modes = new RadioButton[3];
    private readonly TextBlock[] modeDetails = new TextBlock[3];
    private readonly RadioButton classic, plus, standard, overscan, sprites;
    private readonly TextBlock standardDetail = Detail(), overscanDetail = Detail(), spritesDetail = Detail();
    private readonly TextBlock summary = new() { Margin = new(0, 16, 0, 0), FontSize = 12.5, TextWrapping = TextWrapping.Wrap };

    public FormatPicker(MachineKind machine, ScreenFormat current)
    {
        // The unique suffix keeps this picker's radio groups apart from any other picker with the
        // same group names.
        var group = Guid.NewGuid().ToString("N");
        Children.Add(Section("New.Machine"));
        var machineRow = Row();
        classic = Card("machine" + group, Loc.Get("Machine.Classic.Long"), Loc.Get("Machine.Classic.Desc"), MachineCardWidth);
        plus = Card("machine" + group, Loc.Get("Machine.Plus.Long"), Loc.Get("Machine.Plus.Desc"), MachineCardWidth);
        machineRow.Children.Add(classic); machineRow.Children.Add(plus);
        Children.Add(machineRow);
        Children.Add(Section("New.Mode"));
        var modeRow = Row();
        // Card i stands for ScreenMode i, and the casts below rely on that index-to-mode match.
        for (int i = 0; i < 3; i++)
        {
            modeDetails[i] = Detail();
            modes[i] = Card("mode" + group, $"MODE {i}", null, CardWidth, modeDetails[i]); modeRow.Children.Add(modes[i]);
        }
        Children.Add(modeRow);
        Children.Add(Section("New.Screen"));
        var screenRow = Row();
        standard = Card("screen" + group, Loc.Get("New.Standard"), null, CardWidth, standardDetail);
        overscan = Card("screen" + group, Loc.Get("New.Overscan"), null, CardWidth, overscanDetail);
        sprites = Card("screen" + group, Loc.Get("New.Sprites"), null, CardWidth, spritesDetail);
        // A disabled control hides its tooltip by default, so let the
        // availability hint show anyway.
        ToolTipService.SetShowOnDisabled(sprites, true);
        screenRow.Children.Add(standard); screenRow.Children.Add(overscan); screenRow.Children.Add(sprites);
        Children.Add(screenRow);
        Children.Add(summary);
        (machine == MachineKind.Classic ? classic : plus).IsChecked = true;
        // current.Mode must cast to 0, 1 or 2 to index the cards; the layout switch below falls
        // back to Standard when Sprites is requested on the Classic machine.
        modes[(int)current.Mode].IsChecked = true;
        (current.Layout switch { ScreenLayout.Overscan => overscan,
                                 ScreenLayout.Sprites when machine == MachineKind.Plus => sprites,
                                 _ => standard }).IsChecked = true;
        // Handlers are attached only after the initial checks, so setting those checks does not
        // run UpdateTexts; the single explicit call below fills the texts once.
        foreach (var radio in new[] { classic, plus, standard, overscan, sprites }.Concat(modes))
            radio.Checked += (_, __) => UpdateTexts();
        UpdateTexts();
    }

    public MachineKind Machine => plus.IsChecked == true ? MachineKind.Plus : MachineKind.Classic;
    /// <summary>
    /// FindIndex gives -1 when no mode card is checked, and Math.Max turns that into MODE 0.
    /// </summary>
    public ScreenFormat Format => ScreenFormat.Create((ScreenMode)Math.Max(0, Array.FindIndex(modes, m => m.IsChecked == true)), Layout);
    private ScreenLayout Layout => overscan.IsChecked == true ? ScreenLayout.Overscan
                                  : sprites.IsChecked == true ? ScreenLayout.Sprites : ScreenLayout.Standard;

    /// <summary>Offered dimensions follow the machine; sizes get concrete numbers.</summary>
    private void UpdateTexts()
    {
        bool plusMachine = plus.IsChecked == true;
        // Checking standard raises its Checked event and runs this method again, nested; both runs
        // see the same radio states, so they write the same texts.
        if (!plusMachine && sprites.IsChecked == true) standard.IsChecked = true;
        sprites.IsEnabled = plusMachine; sprites.Opacity = plusMachine ? 1 : 0.45;
        sprites.ToolTip = Loc.Get(plusMachine ? "New.SpritesHint" : "New.SpritesPlusOnly");
        var layout = Layout;
        // The mode details follow the chosen layout, so each mode card shows its size for that
        // layout; sprite layouts show a sprite-colour note instead of an ink count.
        for (int i = 0; i < 3; i++)
        {
            var option = ScreenFormat.Create((ScreenMode)i, layout);
            modeDetails[i].Text = option.IsSprites ? $"{option.Width} × {option.Height}\n{Loc.Get("New.SpriteColours")}"
                                                   : $"{option.Width} × {option.Height}\n{Loc.Format("New.Colours", option.InkCount)}";
        }
        var mode = Format.Mode;
        // The layout cards follow the chosen mode; integer division truncates the size, so a
        // MemorySize of 17000 shows as 16 KB.
        var std = ScreenFormat.Standard(mode); var over = ScreenFormat.Overscan(mode);
        standardDetail.Text    = $"{std.Width} × {std.Height} · {std.MemorySize/1024} {Loc.Get("Unit.KB")}";
        overscanDetail.Text    = $"{over.Width} × {over.Height} · {over.MemorySize/1024} {Loc.Get("Unit.KB")}";
        spritesDetail.Text     = Loc.Get("New.SpritesDetail");
        var f = Format;
        // The sprite summary passes a fixed 16 as its colour count rather than f.InkCount.
        summary.Text = f.IsSprites ? Loc.Format("New.SummarySprites", f.Width, f.Height, 16, (int)f.Mode,
                                                ScreenModeInfo.PixelWidthUnits(f.Mode))
                                   : Loc.Format("New.Summary", f.Width, f.Height, f.InkCount, f.MemorySize / 1024);
    }

    private static TextBlock Section(string key) => new()
        { Text = Loc.Get(key), Style = (Style)Application.Current.FindResource("Text.Section"), Margin = new(0, 10, 0, 8) };
    private static StackPanel Row() => new() { Orientation = Orientation.Horizontal };
    private static TextBlock Detail() => new()
        { Foreground = (Brush)Application.Current.FindResource("Brush.TextMuted"), FontSize = 12, Margin = new(0, 4, 0, 0), LineHeight = 18 };
    /// <summary>
    /// The caller keeps its own reference to the detail block, so later text changes to that block
    /// show on the card.
    /// </summary>
    private static RadioButton Card(string group, string title, string? description, double width, TextBlock? detail = null)
    {
        var content = new StackPanel();
        content.Children.Add(new TextBlock { Text = title, FontSize = 14, FontWeight = FontWeights.SemiBold });
        if (description != null)
        {
            var descriptionBlock = Detail();
            descriptionBlock.Text = description;
            content.Children.Add(descriptionBlock);
        }
        if (detail != null) content.Children.Add(detail);
        return new RadioButton { GroupName = group, Style = (Style)Application.Current.FindResource("Card"), Content = content, Width = width };
    }
}
