using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using TitanPaint.App.Services;
using TitanPaint.Core.Codecs;
using TitanPaint.Core.Hardware;
using TitanPaint.Core.Projects;

namespace TitanPaint.App.Dialogs;

/// <summary>
/// What one disc image holds: the shown page or a slide show of the ticked pages, under which
/// name, with or without the palette file, and with plain or packed screens.
///
/// The summary lists the files the disc will hold and the space they take; a choice that does
/// not fit on the disc, or a slide show of fewer than two pages, can't be created.
/// </summary>
public sealed class DiscDialog : DialogBase
{
    private readonly RadioButton shown;
    private readonly RadioButton slideShow;
    private readonly CheckBox[] pageBoxes = new CheckBox[Project.PageCount];
    private readonly TextBox name;
    private readonly CheckBox palette;
    private readonly CheckBox packed;
    private readonly TextBlock summary = new() { TextWrapping = TextWrapping.Wrap, MaxWidth = 470, LineHeight = 20 };
    private readonly Button create;
    private readonly int activePage;
    private readonly ScreenFormat format;
    private readonly MachineKind machine;
    private readonly Func<int, int> scpSize;

    public DiscDialog(Window owner, string name, ScreenFormat format, int activePage, Func<int, bool> isBlank,
        Func<int, int> scpSize, MachineKind machine) : base(owner, Loc.Get("Disc.Title"))
    {
        this.activePage = activePage;
        this.format = format;
        this.machine = machine;
        // Each size packs the page once; the pages don't change while the dialog is open.
        var sizes = new int?[Project.PageCount];
        this.scpSize = page => sizes[page] ??= scpSize(page);

        Body.Children.Add(CartridgeDialog.Section("Disc.Content"));
        var kind = new StackPanel { Orientation = Orientation.Horizontal };
        shown = CartridgeDialog.Card("DiscContent", "Disc.Shown", Loc.PageName(activePage, true));
        slideShow = CartridgeDialog.Card("DiscContent", "Disc.SlideShow", Loc.Get("Disc.SlideShowDetail"));
        kind.Children.Add(shown);
        kind.Children.Add(slideShow);
        Body.Children.Add(kind);
        Body.Children.Add(CartridgeDialog.PageBoxes(pageBoxes, activePage, isBlank, Update));

        var nameRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 4, 0, 10) };
        nameRow.Children.Add(new TextBlock { Text = Loc.Get("Disc.Name"), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 10, 0) });
        // The name on the disc is a CPC name of at most 8 characters, in capitals.
        this.name = new TextBox
        {
            Text = DiscExport.CpcName(name),
            MaxLength = 8,
            CharacterCasing = CharacterCasing.Upper,
            Width = 110,
            FontFamily = (FontFamily)FindResource("Font.Mono"),
        };
        this.name.TextChanged += (_, _) => Update();
        nameRow.Children.Add(this.name);
        Body.Children.Add(nameRow);

        // Each option is offered only where the disc can have it; a box not offered stays unticked.
        palette = Option("Disc.Palette", DiscExport.CanIncludePalette(machine), true);
        packed = Option("Disc.Compressed", DiscExport.CanCompress(format), false);

        Body.Children.Add(new Border
        {
            Background = (Brush)FindResource("Brush.PanelRaised"),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(14, 10, 14, 10),
            Margin = new Thickness(0, 6, 0, 0),
            Child = summary,
        });

        AddButton(Loc.Get("Common.Cancel"), false, false, true);
        create = AddButton(Loc.Get("Disc.Create"), true, true, false);

        // Set before the Checked handlers are attached; the explicit Update call below does the
        // first refresh.
        shown.IsChecked = true;
        shown.Checked += (_, _) => Update();
        slideShow.Checked += (_, _) => Update();
        Update();
    }

    /// <summary>The disc as chosen: its name, the pages in order, and the two options.</summary>
    public DiscOptions Options => new(DiscExport.CpcName(name.Text), Pages, palette.IsChecked == true, packed.IsChecked == true);

    private IReadOnlyList<int> Pages => slideShow.IsChecked == true
        ? Enumerable.Range(0, Project.PageCount).Where(p => pageBoxes[p].IsChecked == true).ToList()
        : [activePage];

    /// <summary>A box for an option, shown only where the disc can take it.</summary>
    private CheckBox Option(string key, bool offered, bool ticked)
    {
        var box = new CheckBox
        {
            Content = Loc.Get(key),
            IsChecked = offered && ticked,
            Visibility = offered ? Visibility.Visible : Visibility.Collapsed,
            Margin = new Thickness(0, 0, 0, 8),
        };
        box.Click += (_, _) => Update();
        Body.Children.Add(box);
        return box;
    }

    private void Update()
    {
        bool wantsShow = slideShow.IsChecked == true;
        foreach (var box in pageBoxes)
        {
            // The page boxes only matter for a slide show; they keep their ticks for switching back.
            box.IsEnabled = wantsShow;
            box.Opacity = wantsShow ? 1 : 0.4;
        }

        var options = Options;
        int count = options.Pages.Count;
        int max = DiscExport.MaxPages(format, options.IncludePalette, machine);
        int space = DiscExport.SpaceNeeded(format, options, scpSize, machine);
        bool fits = count <= max && space <= DskImage.Capacity;
        create.IsEnabled = count > 0 && (!wantsShow || count >= 2) && fits;

        summary.Inlines.Clear();
        summary.Inlines.Add(new System.Windows.Documents.Run(string.Join("  ", DiscExport.FileNames(format, options, machine)))
        {
            FontFamily = (FontFamily)FindResource("Font.Mono"),
        });
        summary.Inlines.Add(new System.Windows.Documents.LineBreak());
        // SpaceNeeded counts whole 1024-byte blocks.
        summary.Inlines.Add(Loc.Format("Disc.Space", space / 1024, DskImage.Capacity / 1024));

        string? warning = wantsShow && count < 2 ? Loc.Get("Disc.TwoPages") : fits ? null : Loc.Format("Disc.TooMany", max);
        if (warning == null) return;
        summary.Inlines.Add(new System.Windows.Documents.LineBreak());
        summary.Inlines.Add(new System.Windows.Documents.Run(warning) { Foreground = (Brush)FindResource("Brush.AccentBright") });
    }
}
