/*
 * Builds a dialog that chooses between putting only the active page on a cartridge image or a
 * slide show of ticked pages, and shows the resulting size. The constructor lays out two radio
 * cards, a row of page check boxes and a summary panel, then runs Update, which runs again
 * whenever a card is checked or a box is clicked. Update reads Pages, asks CartridgeExport for the
 * bank count, enables Create only for a valid choice and rewrites the summary. The static helpers
 * PageBoxes, Section and Card build controls and keep no instance state.
 */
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
/// What one cartridge image contains: display-only or display + slide show, and which
/// pages.
///
/// A slide show needs at least two pages; with fewer, the image can't be created.
/// </summary>
public sealed class CartridgeDialog : DialogBase
{
    private readonly RadioButton shown;
    private readonly RadioButton slideShow;
    private readonly CheckBox[] pageBoxes = new CheckBox[Project.PageCount];
    private readonly TextBlock summary = new() { TextWrapping = TextWrapping.Wrap, MaxWidth = 470, LineHeight = 20 };
    private readonly Button create;
    /// <summary>
    /// The page used alone in display-only mode, and the only page ticked by default when every
    /// page is blank.
    /// </summary>
    private readonly int activePage;
    /// <summary>
    /// Passed to CartridgeExport.BanksNeeded, so the size shown depends on the screen format as
    /// well as the page count.
    /// </summary>
    private readonly ScreenFormat format;

    public CartridgeDialog(Window owner, ScreenFormat format, int activePage, Func<int, bool> isBlank) : base(owner, Loc.Get("Cartridge.Title"))
    {
        this.activePage = activePage;
        this.format = format;

        var intro = Paragraph(Loc.Get("Cartridge.Intro"), 470);
        intro.Margin = new Thickness(0, 0, 0, 14);
        Body.Children.Add(intro);

        Body.Children.Add(Section("Disc.Content"));
        var kind = new StackPanel { Orientation = Orientation.Horizontal };
        // This card's detail line names the active page, because that is the only page the
        // display-only image holds.
        shown = Card("CartridgeContent", "Disc.Shown", Loc.PageName(activePage, true));
        slideShow = Card("CartridgeContent", "Disc.SlideShow", Loc.Get("Cartridge.SlideShowDetail"));
        kind.Children.Add(shown);
        kind.Children.Add(slideShow);
        Body.Children.Add(kind);

        // PageBoxes fills the pageBoxes array in place and calls Update after each box click.
        Body.Children.Add(PageBoxes(pageBoxes, activePage, isBlank, Update));

        Body.Children.Add(new Border
        {
            Background = (Brush)FindResource("Brush.PanelRaised"),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(14, 10, 14, 10),
            Child = summary,
        });

        AddButton(Loc.Get("Common.Cancel"), false, false, true);
        // Kept so that Update can enable or disable it, which is why it must be assigned before
        // the first Update.
        create = AddButton(Loc.Get("Cartridge.Create"), true, true, false);

        // The handlers are attached after this line, so checking the card here raises no Update;
        // the explicit call below does the first refresh once every control exists.
        shown.IsChecked = true;
        this.shown.Checked += (_, _) => Update();
        this.slideShow.Checked += (_, _) => Update();
        Update();
    }

    /// <summary>The pages to put on the image, in order.</summary>
    public IReadOnlyList<int> Pages => slideShow.IsChecked == true
        ? Enumerable.Range(0, Project.PageCount).Where(p => pageBoxes[p].IsChecked == true).ToList()
        : [activePage];

    private void Update()
    {
        bool wantsShow = slideShow.IsChecked == true;

        // The boxes only matter for a slide show, so otherwise they are disabled and dimmed to 40%
        // opacity, but they keep their ticks for when slide show is chosen again.
        foreach (var box in pageBoxes)
        {
            box.IsEnabled = wantsShow;
            box.Opacity = wantsShow ? 1 : 0.4;
        }

        var pages = Pages;
        // In display-only mode Pages always holds one page, so the count passed here is 1.
        int banks = CartridgeExport.BanksNeeded(format, pages.Count);

        // A slide show of fewer than two pages can't be created.
        bool usable = pages.Count > 0 && (!wantsShow || pages.Count >= 2);
        create.IsEnabled = usable;

        summary.Inlines.Clear();
        // The second figure is the bank count times 16, so 3 banks show as 3 and 48.
        summary.Inlines.Add(Loc.Format("Cartridge.Size", banks, banks * 16));

        // Display-only mode always has one page, so this is exactly the case in which Create was
        // disabled above.
        if (wantsShow && pages.Count < 2)
        {
            summary.Inlines.Add(new System.Windows.Documents.LineBreak());
            summary.Inlines.Add(new System.Windows.Documents.Run(Loc.Get("Disc.TwoPages"))
            {
                Foreground = (Brush)FindResource("Brush.AccentBright"),
            });
        }
    }

    /// <summary>A box for each of the eight pages, ticked where the page has something on it.</summary>
    internal static WrapPanel PageBoxes(CheckBox[] pageBoxes, int activePage, Func<int, bool> isBlank, Action changed)
    {
        var pages = new WrapPanel { Margin = new Thickness(2, 10, 0, 6), MaxWidth = 480 };

        // Default to every page that has something on it; if every page is blank,
        // default to the active page alone.
        bool anyContent = Enumerable.Range(0, Project.PageCount).Any(p => !isBlank(p));

        for (int p = 0; p < Project.PageCount; p++)
        {
            bool blank = isBlank(p);
            var text = new TextBlock();
            // Labels number the pages from 1 while the indexes start at 0, so page index 2 is
            // shown as 3.
            text.Inlines.Add($"{p + 1} · {Loc.PageName(p, false)}");
            if (blank)
                text.Inlines.Add(new System.Windows.Documents.Run("  (" + Loc.Get("Copy.Empty") + ")") { Foreground = (Brush)Application.Current.FindResource("Brush.TextMuted") });

            // If pages 0 and 3 have content, those two are ticked whatever the active page is;
            // only when every page is blank is the active page ticked alone.
            pageBoxes[p] = new CheckBox
            {
                Content = text,
                IsChecked = anyContent ? !blank : p == activePage,
                Margin = new Thickness(0, 0, 18, 8),
                MinWidth = 130,
            };
            // Click fires only when the user clicks, not when IsChecked is set in code, so
            // building the boxes never calls changed.
            pageBoxes[p].Click += (_, _) => changed();
            pages.Children.Add(pageBoxes[p]);
        }
        return pages;
    }

    internal static TextBlock Section(string key) => new()
    {
        Text = Loc.Get(key),
        Style = (Style)Application.Current.FindResource("Text.Section"),
        Margin = new Thickness(0, 0, 0, 6),
    };

    /// <summary>A radio button laid out as a card with a title and a detail line.</summary>
    internal static RadioButton Card(string group, string titleKey, string detail)
    {
        var content = new StackPanel();
        content.Children.Add(new TextBlock { Text = Loc.Get(titleKey), FontWeight = FontWeights.SemiBold, FontSize = 13 });
        content.Children.Add(new TextBlock
        {
            Text = detail,
            FontSize = 11.5,
            TextWrapping = TextWrapping.Wrap,
            Foreground = (Brush)Application.Current.FindResource("Brush.TextMuted"),
            Margin = new Thickness(0, 3, 0, 0),
        });

        // Cards built with the same group name are mutually exclusive, so checking one unchecks
        // the other.
        return new RadioButton
        {
            GroupName = group,
            Style = (Style)Application.Current.FindResource("Card"),
            Content = content,
            Width = 225,
        };
    }
}
