/*
 * Shows one thumbnail tile per project page plus a trailing release button, and keeps them in step
 * with a MainViewModel. The constructor builds every tile and stores its parts in per-page arrays.
 * Attach must be called afterwards: until then the vm field is null, so every update method and
 * click handler does nothing. Page-content changes redraw a single thumbnail, active-page and
 * multi-select changes restyle the tiles, and any other change kind redraws everything.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using TitanPaint.App.Rendering;
using TitanPaint.App.Services;
using TitanPaint.App.ViewModels;
using TitanPaint.Core.Hardware;
using TitanPaint.Core.Projects;

namespace TitanPaint.App.Views;

/// <summary>The eight-page picker: the eight page buffers as a row of selectable thumbnails.
/// A click hands the page, with the ctrl and shift state, to the view model; the `Release Pages`
/// button at the end of the row clears the batch.</summary>
public sealed class PageBar : StackPanel
{
    private const double ThumbHeight = 46;

    /// <summary>
    /// Created once in the constructor and reached afterwards only through this field, because
    /// UpdateSelection toggles its enabled state and visibility.
    /// </summary>
    private readonly Button release;
    /// <summary>
    /// One reusable bitmap per page. UpdateThumb refreshes it in place and points the matching
    /// Image at it.
    /// </summary>
    private readonly PageBitmap[] bitmaps = Enumerable.Range(0, Project.PageCount).Select(_ => new PageBitmap()).ToArray();
    /// <summary>
    /// These arrays are indexed by page number and are filled by CreateTile, so each holds
    /// Project.PageCount entries once the constructor has run.
    /// </summary>
    private readonly Border[] tiles = new Border[Project.PageCount];
    private readonly Image[] thumbs = new Image[Project.PageCount];
    private readonly TextBlock[] labels = new TextBlock[Project.PageCount];
    private readonly Border[] keys = new Border[Project.PageCount];
    private MainViewModel? vm;

    public PageBar()
    {
        Orientation = Orientation.Horizontal;
        // The tiles are added before the release button, which keeps the button last in the
        // horizontal row.
        for (var page = 0; page < Project.PageCount; page++) Children.Add(CreateTile(page));

        // Release Pages: the last child of the row, enabled only while a batch is held.
        var art = (FrameworkElement)FindResource("Icon.ReleasePages");
        art.Width = art.Height = 30;
        var caption = new TextBlock { FontSize = 10.5, FontWeight = FontWeights.Bold, Margin = new Thickness(0, 4, 0, 0), TextAlignment = TextAlignment.Center };
        caption.SetResourceReference(TextBlock.TextProperty, "Page.ReleaseShort");
        caption.SetResourceReference(TextBlock.ForegroundProperty, "Brush.TextMuted");
        var content = new StackPanel();
        content.Children.Add(art);
        content.Children.Add(caption);
        release = new Button
        {
            Style = (Style)FindResource("Btn.Icon"),
            Content = content,
            Width = 64,
            Height = 70,
            VerticalAlignment = VerticalAlignment.Center,
            IsEnabled = false,
        };
        release.SetResourceReference(ToolTipProperty, "Page.Release");
        // Without this, the tooltip would not appear while no batch is held and the button is
        // disabled.
        ToolTipService.SetShowOnDisabled(release, true);
        release.Click += (_, _) => vm?.ClearBatch();
        Children.Add(release);

        // Only the page names follow the language. Tooltips and the caption use resource
        // references, so they update without help.
        Loc.LanguageChanged += (_, _) => UpdateLabels();
    }

    public void Attach(MainViewModel viewModel)
    {
        vm = viewModel;
        // Only the MultiSelectPages property matters here, because it decides whether the release
        // button is shown and which tile tooltip is used.
        vm.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(MainViewModel.MultiSelectPages)) UpdateSelection(); };
        vm.Changed += (_, e) =>
        {
            // A content change touches only the page it names. Any kind not matched below, such as
            // a format or palette change, falls through to a full redraw.
            if (e.Kind == ChangeKind.PageContent) UpdateThumb(e.Page);
            else if (e.Kind == ChangeKind.ActivePage) UpdateSelection();
            else UpdateAll();
        };
        // Fills thumbnails, selection styling and labels at once, because nothing is drawn before
        // a view model is attached.
        UpdateAll();
    }

    private Border CreateTile(int page)
    {
        // Only the height is fixed here. UpdateAll sets the width from the project format, and
        // Stretch.Fill bends the image to that aspect.
        var thumb = new Image { Height = ThumbHeight, Stretch = Stretch.Fill };
        RenderOptions.SetBitmapScalingMode(thumb, BitmapScalingMode.HighQuality);
        thumbs[page] = thumb;

        var key = new Border
        {
            Background = (Brush)FindResource("Brush.Control"),
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(6, 0, 6, 1),
            Margin = new Thickness(0, 0, 6, 0),
            Child = new TextBlock { Text = (page + 1).ToString(), FontWeight = FontWeights.Bold, FontSize = 11 },
        };
        keys[page] = key;

        var label = new TextBlock { FontSize = 11.5, VerticalAlignment = VerticalAlignment.Center };
        labels[page] = label;

        var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 5, 0, 0) };
        row.Children.Add(key);
        row.Children.Add(label);

        var stack = new StackPanel();
        var frame = new Border
        {
            Child = thumb,
            BorderThickness = new Thickness(1),
            HorizontalAlignment = HorizontalAlignment.Left,
        };
        frame.SetResourceReference(Border.BorderBrushProperty, "Brush.Line");
        stack.Children.Add(frame);
        stack.Children.Add(row);

        var tile = new Border
        {
            Child = stack,
            Padding = new Thickness(7, 6, 7, 6),
            Margin = new Thickness(0, 0, 8, 0),
            CornerRadius = new CornerRadius(9),
            BorderThickness = new Thickness(1.5),
            Cursor = Cursors.Hand,
            Background = Brushes.Transparent,
        };
        // The modifier state is read at click time, so ctrl and shift are passed to ClickPage as
        // two flags. Marking the event handled keeps the click from reaching parent elements.
        tile.MouseLeftButtonDown += (_, e) =>
        {
            var mods = Keyboard.Modifiers;
            vm?.ClickPage(page, (mods & ModifierKeys.Control) != 0, (mods & ModifierKeys.Shift) != 0);
            e.Handled = true;
        };
        // The hover highlight is skipped for pages in SelectedPages so that it does not overwrite
        // the selection background.
        tile.MouseEnter += (_, _) => { if (vm != null && !vm.SelectedPages.Contains(page)) tile.Background = (Brush)FindResource("Brush.PanelRaised"); };
        tile.MouseLeave += (_, _) => { if (vm != null && !vm.SelectedPages.Contains(page)) tile.Background = Brushes.Transparent; };

        tiles[page] = tile;
        return tile;
    }

    private void UpdateAll()
    {
        if (vm == null) return;
        var fmt = vm.Format;
        // Scales the fixed height by the format's width-to-height ratio, corrected by the pixel
        // unit sizes. For example, a 320×200 format with both unit sizes at 1 gives
        // round(46×320/200) = round(73.6) = 74.
        var width = Math.Round(ThumbHeight * fmt.Width * ScreenModeInfo.PixelWidthUnits(fmt.Mode) / (fmt.Height * ScreenModeInfo.PixelHeightUnits));
        for (var page = 0; page < Project.PageCount; page++)
        {
            thumbs[page].Width = width;
            UpdateThumb(page);
        }
        UpdateSelection();
        UpdateLabels();
    }

    private void UpdateThumb(int page)
    {
        // The unsigned cast also rejects negative page numbers, because they wrap to large values.
        if (vm == null || (uint)page >= Project.PageCount) return;
        bitmaps[page].Update(vm.Project.Pages[page].Image, vm.Palette, vm.Profile);
        thumbs[page].Source = bitmaps[page].Bitmap;
    }

    /// <summary>Outlines the active tile in the accent and the other batch tiles in the deep accent,
    /// fills their keys with the deep accent; the release button is enabled while a batch is held and
    /// is shown only while multi-select is on.</summary>
    private void UpdateSelection()
    {
        if (vm == null) return;
        var batch = vm.BatchPages;
        release.IsEnabled = vm.IsBatch;
        release.Visibility = vm.MultiSelectPages ? Visibility.Visible : Visibility.Collapsed;
        for (var page = 0; page < Project.PageCount; page++)
        {
            var active = page == vm.ActivePage;
            // The active page is excluded, so it gets only the active styling even when it is in
            // the batch.
            var selected = !active && batch.Contains(page);
            tiles[page].BorderBrush = active ? (Brush)FindResource("Brush.Accent")
                : selected ? (Brush)FindResource("Brush.AccentDeep") : Brushes.Transparent;
            tiles[page].Background = active ? (Brush)FindResource("Brush.Control")
                : selected ? (Brush)FindResource("Brush.PanelRaised") : Brushes.Transparent;
            tiles[page].Effect = active ? (Effect)FindResource("Shadow.Glow") : null;
            keys[page].Background = (Brush)FindResource(active || selected ? "Brush.AccentDeep" : "Brush.Control");
            ((TextBlock)keys[page].Child).Foreground = (Brush)(active || selected ? Brushes.White : FindResource("Brush.Text"));
            labels[page].Foreground = (Brush)FindResource(active || selected ? "Brush.Text" : "Brush.TextMuted");
            labels[page].FontWeight = active ? FontWeights.SemiBold : FontWeights.Normal;
            // The reference is set again on each update, so switching multi-select swaps the
            // tooltip text.
            tiles[page].SetResourceReference(ToolTipProperty, vm.MultiSelectPages ? "Page.Hint" : "Page.HintSingle");
        }
    }

    private void UpdateLabels()
    {
        // Called on each language change and after every full update.
        for (var page = 0; page < Project.PageCount; page++) labels[page].Text = Loc.PageName(page);
    }
}
