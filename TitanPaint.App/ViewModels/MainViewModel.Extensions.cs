using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TitanPaint.App.Services;
using TitanPaint.Core.Hardware;
using TitanPaint.Core.Imaging;
using TitanPaint.Core.Projects;
using TitanPaint.Core.Text;
using TitanPaint.Core.Tools;

namespace TitanPaint.App.ViewModels;

public sealed partial class MainViewModel
{
    private void RefreshTexts()
    {
        OnPropertyChanged(nameof(FormatText));
        OnPropertyChanged(nameof(DocumentName));
        OnPropertyChanged(nameof(WindowTitle));
        OnPropertyChanged(nameof(PageText));
        OnPropertyChanged(nameof(ZoomText));
        OnPropertyChanged(nameof(Format));
        RefreshStatus();
    }

    private void Raise(ChangeKind kind, int page = -1) =>
        Changed?.Invoke(this, new ProjectChangedEventArgs(kind, page));

    public IReadOnlyCollection<int> SelectedPages => selectedPages;

    public IReadOnlyList<int> BatchPages
    {
        get
        {
            // Without multiple selection, or with just one page selected, the batch is the shown
            // page.
            if (!MultiSelectPages || selectedPages.Count <= 1)
            {
                return [ActivePage];
            }

            // The shown page is always first, so targets[0] and BatchPages.Skip(1) rely on this
            // order.
            var pages = new List<int> { ActivePage };
            pages.AddRange(selectedPages.Where(p => p != ActivePage));
            return pages;
        }
    }

    public bool IsBatch => BatchPages.Count > 1;

    public string BatchText => IsBatch ? Loc.Format("Page.Batch", BatchPages.Count) : "";

    /// <summary>
    /// The set keeps pages sorted and free of duplicates; it always holds the shown page.
    /// </summary>
    private readonly SortedSet<int> selectedPages = new() { 0 };

    public void ClickPage(int page, bool control, bool shift)
    {
        // The unsigned cast rejects negatives and pages past 7 together.
        if ((uint)page >= Project.PageCount)
        {
            return;
        }

        if (!MultiSelectPages || (!control && !shift))
        {
            SelectPage(page);
            return;
        }

        // Changing the selection ends any gesture in progress.
        CancelStroke();
        if (shift)
        {
            selectedPages.Clear();
            // Shift selects the range between the shown page and the click, in either direction.
            for (var p = Math.Min(page, ActivePage); p <= Math.Max(page, ActivePage); p++)
            {
                selectedPages.Add(p);
            }
        }
        else if (page != ActivePage && !selectedPages.Remove(page))
        {
            // Ctrl-click deselects again, except on the page actually shown.
            selectedPages.Add(page);
        }
        SelectionChanged();
    }

    public void SelectAllPages()
    {
        if (!MultiSelectPages)
        {
            return;
        }

        CancelStroke();
        for (var p = 0; p < Project.PageCount; p++)
        {
            selectedPages.Add(p);
        }
        SelectionChanged();
    }

    public void ClearBatch()
    {
        // A selection of one page is already only the shown page.
        if (selectedPages.Count == 1)
        {
            return;
        }

        selectedPages.Clear();
        selectedPages.Add(ActivePage);
        SelectionChanged();
    }

    /// The shown page always stays part of the selection.
    private void SelectionChanged()
    {
        // A preview covers the old batch, so it cannot go on over a different set of pages.
        AbandonRetouch();
        // Put back in case a click removed it.
        selectedPages.Add(ActivePage);
        OnPropertyChanged(nameof(SelectedPages));
        OnPropertyChanged(nameof(IsBatch));
        OnPropertyChanged(nameof(BatchText));
        NotifyHistoryCommands();
        Raise(ChangeKind.ActivePage);
    }

    /// However the shown page changes, it stays part of the batch.
    private void FollowShownPage(int page)
    {
        // If the new page was in the selection the batch stays; otherwise it becomes the page
        // alone.
        if (!selectedPages.Contains(page))
        {
            selectedPages.Clear();
            selectedPages.Add(page);
        }
        OnPropertyChanged(nameof(SelectedPages));
        OnPropertyChanged(nameof(IsBatch));
        OnPropertyChanged(nameof(BatchText));
    }

    public string Theme
    {
        get => settings.Theme;
        set
        {
            if (settings.Theme == value)
            {
                return;
            }

            settings.Theme = value;
            settings.Save();
            ThemeManager.Apply(value);
            OnPropertyChanged(nameof(Theme));
            // Raised as a palette change so the canvas redraws in the new theme.
            Raise(ChangeKind.Palette);
        }
    }

    public string CanvasCursor
    {
        get => settings.CanvasCursor;
        set
        {
            if (settings.CanvasCursor == value)
            {
                return;
            }

            settings.CanvasCursor = value;
            settings.Save();
            OnPropertyChanged(nameof(CanvasCursor));
        }
    }

    public bool ShowBorder
    {
        get => settings.ShowBorder;
        set
        {
            if (settings.ShowBorder == value)
            {
                return;
            }

            settings.ShowBorder = value;
            settings.Save();
            OnPropertyChanged(nameof(ShowBorder));
        }
    }

    public bool MultiSelectPages
    {
        get => settings.MultiSelectPages;
        set
        {
            if (settings.MultiSelectPages == value)
            {
                return;
            }

            settings.MultiSelectPages = value;
            settings.Save();
            OnPropertyChanged(nameof(MultiSelectPages));
            if (!value)
            {
                // Drop back to the page on screen.
                ClearBatch();
            }
        }
    }

    // How strokes are painted: brush, tile, recolour and dither modes.

    [ObservableProperty] private bool brushMode;

    [ObservableProperty] private bool tileMode;

    [ObservableProperty] private bool recolorMode;

    [ObservableProperty] private bool ditherMode;

    public DitherOptions Dither { get; private set; }

    /// Asks the view to show the dither settings.
    public event EventHandler? DitherSettingsRequested;

    private Brush? brush, rotationSource;
    private ToolKind toolBeforeGesture;

    private void InitPaintModes(AppSettings appSettings)
    {
        Dither = new DitherOptions(appSettings);
        // A dither setting change is passed on as a change of the whole Dither property.
        Dither.PropertyChanged += (_, _) => OnPropertyChanged(nameof(Dither));

        // The overlay follows recolour mode and the chosen inks.
        PropertyChanged += (_, e) =>
        {
            if (e.PropertyName is nameof(RecolorMode) or nameof(PrimaryInk) or nameof(SecondaryInk)
                && brush is not null && gesture == Gesture.None)
            {
                RefreshOverlay();
            }
        };
    }

    /// In recolour mode, which pixels a brush may change: those in the
    /// other ink, read from `page` when one is given.
    private Func<int, int, bool>? RecolorArea(bool secondary, byte[]? page)
    {
        if (!RecolorMode)
        {
            return null;
        }

        // Only pixels in the other ink are changed.
        var source = secondary ? PrimaryInk : SecondaryInk;
        var image = ActiveImage;
        var width = image.Width;
        return page is not null
            ? (x, y) => page[y * width + x] == source
            : (x, y) => image[x, y] == source;
    }

    [RelayCommand]
    private void ToggleRecolorMode() => RecolorMode = !RecolorMode;

    [RelayCommand]
    private void ToggleDitherMode() => DitherMode = !DitherMode;

    [RelayCommand]
    private void ShowDitherSettings()
    {
        DitherMode = true;
        DitherSettingsRequested?.Invoke(this, EventArgs.Empty);
    }

    /// The filter a stroke paints through, or null when neither recolour
    /// nor dither is on.
    private PaintFilter? FilterFor(bool secondary)
    {
        if (!RecolorMode && !DitherMode)
        {
            return null;
        }

        // The other ink: the one recolour replaces and dither fills gaps with.
        var ink = secondary ? PrimaryInk : SecondaryInk;
        // Recolour limits which pixels change, dither chooses a pattern, and fill gaps paints the
        // pattern's holes in the other ink.
        return new PaintFilter(
            RecolorMode ? ink : null,
            DitherMode ? Dither.Pattern : null,
            Dither.OffsetX,
            Dither.OffsetY,
            DitherMode && Dither.FillGaps ? ink : null);
    }

    /// A page a stroke paints on, with its picture from before the stroke.
    private sealed class StrokeTarget(int page, IndexedImage image)
    {
        public int Page { get; } = page;

        public IndexedImage Image { get; } = image;

        /// <summary>
        /// Taken when the target is made, at the start of the stroke or page change.
        /// </summary>
        public byte[] Before { get; } = image.Snapshot();

        public Action<int, int> Plot { get; set; } = (_, _) => { };

        public bool[]? TileDone { get; set; }
    }

    private sealed class PreviewTarget(int page, IndexedImage image)
    {
        public int Page { get; } = page;

        public IndexedImage Image { get; } = image;

        public byte[] Before { get; } = image.Snapshot();

        /// The untouched picture the retouch transform reads from.
        public IndexedImage Source { get; } = image.Clone();
    }

    // Retouch previews: a dialog's transform shown live on the batch pages.

    private PreviewTarget[]? preview;

    public bool IsRetouchPreview => preview is not null;

    /// The zone a retouch is limited to, or null for the whole page.
    public PixelRect? RetouchZone { get; private set; }

    public event EventHandler? RetouchZoneChanged;
    public event EventHandler? RetouchCancelled;

    public event EventHandler<RetouchKind>? RetouchRequested;
    public event EventHandler? RetouchBrushSettingsRequested;

    [RelayCommand]
    private void ShowRetouch(RetouchKind kind)
    {
        CancelStroke();
        // A retouch brush tool gives way to the pencil.
        if (ToolKindInfo.IsRetouchBrush(Tool))
        {
            Tool = ToolKind.Pencil;
        }
        RetouchRequested?.Invoke(this, kind);
    }

    /// A retouch dialog opened: snapshots the batch pages for previewing.
    public void BeginRetouch()
    {
        // A preview still open is dropped and started again.
        CancelStroke();
        if (preview is not null)
        {
            // Without notify, so the view keeps its dialog.
            CancelRetouch(notify: false);
        }
        preview = BatchPages
            .Select(p => new PreviewTarget(p, Project.Pages[p].Image))
            .ToArray();
        // A retouch preview takes its own zone, so brush zone mode is turned off.
        BrushZoneMode = false;
        RetouchZone = null;
        Raise(ChangeKind.Overlay);
    }

    /// Applies a transform over the zone of every previewed page. Returns
    /// what the shown page changes by.
    public int UpdateRetouch(Func<IndexedImage, IndexedImage, PixelRect, int> apply)
    {
        if (preview is null)
        {
            return 0;
        }

        var shown = 0;
        foreach (var target in preview)
        {
            // Each result is computed from the untouched picture again,
            // so nothing accumulates.
            target.Image.Restore(target.Before);
            // No zone means the whole page; a zone is clipped to each page's size.
            var zone = RetouchZone?.ClipTo(target.Image) ?? PixelRect.Whole(target.Image);
            var changed = apply(target.Source, target.Image, zone);
            if (target.Page == ActivePage)
            {
                // The count for the shown page only, which the dialog reports.
                shown = changed;
            }
            Raise(ChangeKind.PageContent, target.Page);
        }
        return shown;
    }

    /// The shown page's untouched picture and the zone being retouched.
    public (IndexedImage Source, PixelRect Zone)? RetouchSource
    {
        get
        {
            var target = preview?.FirstOrDefault(t => t.Page == ActivePage);
            if (target is null)
            {
                return null;
            }
            return (target.Source, RetouchZone?.ClipTo(target.Source)
                ?? PixelRect.Whole(target.Source));
        }
    }

    public void ApplyRetouch()
    {
        if (preview is null)
        {
            return;
        }

        // The preview is cleared before committing so CommitPageEdit's events see no preview.
        var targets = preview;
        preview = null;
        RetouchZone = null;
        foreach (var target in targets)
        {
            CommitPageEdit(target.Page, target.Before);
        }
        Raise(ChangeKind.Overlay);
    }

    public void CancelRetouch() => CancelRetouch(notify: false);

    private void CancelRetouch(bool notify)
    {
        if (preview is null)
        {
            return;
        }

        var targets = preview;
        preview = null;
        RetouchZone = null;
        // CancelStroke ends a zone drag, which this preview's zone belongs to.
        CancelStroke();
        foreach (var target in targets)
        {
            target.Image.Restore(target.Before);
            Raise(ChangeKind.PageContent, target.Page);
        }
        Raise(ChangeKind.Overlay);
        if (notify)
        {
            // Tells the view the preview is gone.
            RetouchCancelled?.Invoke(this, EventArgs.Empty);
        }
    }

    public event EventHandler? RetouchRetargeted;

    private void LeaveRetouchScreens()
    {
        if (preview is null)
        {
            return;
        }

        foreach (var target in preview)
        {
            target.Image.Restore(target.Before);
            Raise(ChangeKind.PageContent, target.Page);
        }
    }

    private void EnterRetouchScreens()
    {
        if (preview is null)
        {
            return;
        }

        // The same zone again, now over the other page.
        preview = BatchPages
            .Select(p => new PreviewTarget(p, Project.Pages[p].Image))
            .ToArray();
        RetouchRetargeted?.Invoke(this, EventArgs.Empty);
    }

    private void AbandonRetouch()
    {
        // Notifies, since this happens without the dialog asking.
        CancelRetouch(notify: true);
    }

    public void ClearRetouchZone()
    {
        if (RetouchZone is null)
        {
            return;
        }

        RetouchZone = null;
        Raise(ChangeKind.Overlay);
        RetouchZoneChanged?.Invoke(this, EventArgs.Empty);
    }

    private void ZoneBegin(int x, int y)
    {
        gesture = Gesture.Zone;
        // A one-pixel zone at the press, clipped so it starts on the page.
        RetouchZone = PixelRect.Of(x, y, x, y).ClipTo(ActiveImage);
        Raise(ChangeKind.Overlay);
    }

    private void ZoneMove(int x, int y)
    {
        RetouchZone = PixelRect.Of(anchorX, anchorY, x, y).ClipTo(ActiveImage);
        Raise(ChangeKind.Overlay);
    }

    private void ZoneEnd()
    {
        gesture = Gesture.None;
        OnPropertyChanged(nameof(IsDrawingZone));
        RetouchZoneChanged?.Invoke(this, EventArgs.Empty);
    }

    // Zones are dragged out while a retouch previews, or in brush zone mode.

    public bool BrushZoneMode { get; private set; }

    public bool IsDrawingZone
    => preview is not null ||
           (BrushZoneMode && RetouchZone is null);

    public void SetBrushZoneMode(bool on)
    {
        // Nothing to do when the mode is unchanged and no zone needs clearing.
        if (BrushZoneMode == on && RetouchZone is null)
        {
            return;
        }

        if (gesture == Gesture.Zone || BrushZoneMode != on)
        {
            // A drag in progress follows the new way of being drawn.
            CancelStroke();
        }
        BrushZoneMode = on;
        RetouchZone = null;
        Raise(ChangeKind.Overlay);
        OnPropertyChanged(nameof(IsDrawingZone));
        RetouchZoneChanged?.Invoke(this, EventArgs.Empty);
    }

    /// Shades the zone, or the whole of every batch page, each with its
    /// own undo step. Returns what the shown page changes by.
    public int ShadeAll(ToolKind kind)
    {
        CancelStroke();
        var (lighten, darken) = Retouch.LightSteps(Palette, Format.InkCount, Format.IsSprites);
        var steps = kind == ToolKind.Darken ? darken : lighten;
        var shown = 0;
        // A copy, so the batch is fixed for the loop.
        foreach (var page in BatchPages.ToArray())
        {
            var image = Project.Pages[page].Image;
            var before = image.Snapshot();
            // Only brush zone mode limits shading to the zone.
            var zone = (BrushZoneMode ? RetouchZone : null)?.ClipTo(image)
                ?? PixelRect.Whole(image);
            var changed = Retouch.ShadeArea(image, steps, zone);
            if (page == ActivePage)
            {
                shown = changed;
            }
            CommitPageEdit(page, before);
        }
        return shown;
    }

    /// The brush size set for a retouch brush.
    public (int Width, int Height) RetouchBrushSize(ToolKind kind) =>
        kind switch
        {
            ToolKind.Sponge => (settings.SpongeWidth, settings.SpongeHeight),
            ToolKind.Shade => (settings.ShadeWidth, settings.ShadeHeight),
            _ => (settings.DarkenWidth, settings.DarkenHeight),
        };

    public void SetRetouchBrushSize(ToolKind kind, int width, int height)
    {
        // Sizes are kept between 1 and 20 pixels.
        width = Math.Clamp(width, 1, Retouch.MaxBrushSize);
        height = Math.Clamp(height, 1, Retouch.MaxBrushSize);
        var (oldWidth, oldHeight) = RetouchBrushSize(kind);
        if (oldWidth == width && oldHeight == height)
        {
            return;
        }

        if (kind == ToolKind.Sponge)
        {
            (settings.SpongeWidth, settings.SpongeHeight) = (width, height);
        }
        else if (kind == ToolKind.Shade)
        {
            (settings.ShadeWidth, settings.ShadeHeight) = (width, height);
        }
        else
        {
            (settings.DarkenWidth, settings.DarkenHeight) = (width, height);
        }
        settings.Save();
        // The method's name is used, so bindings know the sizes changed.
        OnPropertyChanged(nameof(RetouchBrushSize));
    }

    /// The zone the retouch brush covers at (x, y), or null for other tools.
    public PixelRect? RetouchBrushArea(int x, int y)
    {
        if (!ToolKindInfo.IsRetouchBrush(Tool))
        {
            return null;
        }
        var (width, height) = RetouchBrushSize(Tool);
        return Retouch.BrushArea(x, y, width, height);
    }

    /// Chooses a retouch brush and asks for its settings.
    [RelayCommand]
    private void ChooseRetouchBrush(ToolKind kind)
    {
        Tool = kind;
        RetouchBrushSettingsRequested?.Invoke(this, EventArgs.Empty);
    }

    /// The drag's plot action for the active retouch brush.
    private Action<int, int>? RetouchPlot(StrokeTarget target, bool secondary)
    {
        if (!ToolKindInfo.IsRetouchBrush(Tool))
        {
            return null;
        }

        var image = target.Image;
        if (Tool == ToolKind.Sponge)
        {
            var (width, height) = RetouchBrushSize(ToolKind.Sponge);
            // Sponge dabs are spaced by the blend reach.
            var spacing = Math.Min(Retouch.BlendReach(width), Retouch.BlendReach(height));
            var palette = Palette;
            // Starting far away means the first dab is always drawn; half of int.MinValue keeps
            // the distance from overflowing.
            var lastX = int.MinValue / 2;
            var lastY = int.MinValue / 2;
            return (x, y) =>
            {
                // Points closer than the spacing are skipped, measured along the longer axis.
                if (Math.Max(Math.Abs(x - lastX), Math.Abs(y - lastY)) < spacing)
                {
                    return;
                }

                lastX = x;
                lastY = y;
                Retouch.Antialias(image, palette, x, y, width, height, Format.IsSprites);
            };
        }

        // Shading reads from the picture before the stroke, each pixel once;
        // the secondary button shades the other way.
        var source = new IndexedImage(image.Width, image.Height, image.InkCount);
        source.Restore(target.Before);
        var (lighten, darken) = Retouch.LightSteps(Palette, Format.InkCount, Format.IsSprites);
        // The secondary button shades the other way: darken with it lightens, lighten with it
        // darkens.
        var steps = Tool == ToolKind.Darken != secondary ? darken : lighten;

        var done = new bool[image.Width * image.Height];
        var (w, h) = RetouchBrushSize(Tool);
        var limit = BrushZoneMode
            ? RetouchZone?.ClipTo(image)
            : null;
        return (x, y) => Retouch.Shade(source, image, steps, x, y, w, h, done, limit);
    }

    // Typed text, rendered in a font and stamped onto the picture.

    public TextOptions Text { get; private set; }

    /// The text box while a text run is active.
    public (int X0, int Y0, int X1, int Y1)? TextZone { get; private set; }

    // A text run on screen: the page as it was before the run began.
    private byte[]? textBefore;
    private bool textWindowOpen;
    private TextGrip textGrip;
    private (int X0, int Y0, int X1, int Y1) textGrabZone;
    private int textGrabX;
    private int textGrabY;

    /// A text run is on screen.
    public bool IsTextActive => textBefore is not null;

    public event EventHandler? TextStarted;

    public event EventHandler? TextEnded;

    private void InitText(AppSettings appSettings)
    {
        Text = new TextOptions(appSettings);
        Text.PropertyChanged += (_, _) => RenderText();
    }

    /// Which grip of the text box, if any, is at (x, y): the corners
    /// first, then the inside.
    public TextGrip HitText(int x, int y)
    {
        if (TextZone is not var (x0, y0, x1, y1))
        {
            return TextGrip.None;
        }

        // Grips of 7 screen pixels square, width taken in screen units.
        var gripW = Math.Max(1, (int)Math.Round(7 / (Scale * ScreenModeInfo.PixelWidthUnits(Format.Mode))));
        var gripH = Math.Max(1, (int)Math.Round(7 / (Scale * ScreenModeInfo.PixelHeightUnits)));
        var left = Math.Abs(x - x0) <= gripW;
        var right = Math.Abs(x - x1) <= gripW;
        var top = Math.Abs(y - y0) <= gripH;
        var bottom = Math.Abs(y - y1) <= gripH;
        // Corners are checked before the inside, so a corner click resizes instead of moving.
        if (top && left)
        {
            return TextGrip.TopLeft;
        }
        if (top && right)
        {
            return TextGrip.TopRight;
        }
        if (bottom && left)
        {
            return TextGrip.BottomLeft;
        }
        if (bottom && right)
        {
            return TextGrip.BottomRight;
        }
        return x < x0 || x > x1 || y < y0 || y > y1 ? TextGrip.None : TextGrip.Inside;
    }

    private void TextBegin(int x, int y)
    {
        var grip = HitText(x, y);
        if (grip == TextGrip.None)
        {
            // A new box while a run is open keeps the first snapshot, so the earlier text does not
            // stay on the page.
            if (textBefore is null)
            {
                textBefore = ActiveImage.Snapshot();
            }

            gesture = Gesture.TextZone;
            TextZone = (x, y, x, y);
            RenderText();
            return;
        }

        gesture = grip == TextGrip.Inside ? Gesture.TextMove : Gesture.TextResize;
        textGrip = grip;
        textGrabZone = TextZone!.Value;
        textGrabX = x;
        textGrabY = y;
    }

    private void TextMove(int x, int y)
    {
        var (x0, y0, x1, y1) = textGrabZone;
        var dx = x - textGrabX;
        var dy = y - textGrabY;
        // A new box is dragged from the anchor; a move shifts the box it started from; a resize
        // keeps the opposite corner.
        TextZone = gesture switch
        {
            Gesture.TextZone => Normalise(anchorX, anchorY, x, y),
            Gesture.TextMove => (x0 + dx, y0 + dy, x1 + dx, y1 + dy),
            _ => textGrip switch
            {
                TextGrip.TopLeft => Normalise(x, y, x1, y1),
                TextGrip.TopRight => Normalise(x0, y, x, y1),
                TextGrip.BottomLeft => Normalise(x, y0, x1, y),
                _ => Normalise(x0, y0, x, y),
            },
        };
        RenderText();
    }

    private void TextEnd()
    {
        var sizing = gesture == Gesture.TextZone;
        gesture = Gesture.None;
        if (sizing && TextZone is var (x0, y0, x1, y1)
            && (x1 - x0 < 3 || y1 - y0 < 3))
        {
            // A plain click still gets a usable line of text.
            var font = Text.Font;
            var system = Text.Source == TextSource.System;
            // A system font character is about 0.6 of its size wide, scaled to the pixel shape; a
            // bitmap font defaults to 8 pixels.
            var cellW = system ? Math.Max(1, (int)Math.Round(Text.SystemSize * 0.6 * PixelAspect)) :
                (font?.CellWidth ?? 8) * Text.Scale;
            var cellH = system ? (int)Math.Ceiling(Text.SystemSize * 1.3) :
                (font?.CellHeight ?? 8) * Text.Scale;

            // Up to 16 characters wide, narrowed to the screen edge but never below one character.
            var width = Math.Max(cellW, Math.Min(16 * cellW, Format.Width - x0));
            // Two lines tall.
            TextZone = (x0, y0, x0 + width - 1, y0 + 2 * cellH - 1);
        }

        RenderText();
        if (!textWindowOpen && textBefore is not null)
        {
            textWindowOpen = true;
            TextStarted?.Invoke(this, EventArgs.Empty);
        }
    }

    /// Keeps the text on every batch page, each page as one undo step.
    public void ApplyText()
    {
        if (textBefore is null)
        {
            return;
        }

        // The shown page is stamped again to match the current text.
        RenderText();
        var before = textBefore;
        // The other batch pages get the text too, each its own undo step.
        foreach (var page in BatchPages.Skip(1))
        {
            var image = Project.Pages[page].Image;
            var pageBefore = image.Snapshot();
            StampText(image);
            CommitPageEdit(page, pageBefore);
        }
        // EndText runs before the commit so the text events come first.
        EndText();
        // The whole text run is one undo step, from the snapshot before the run.
        CommitPageEdit(ActivePage, before);
        // Back to freehand drawing in pixel mode.
        BrushMode = false;
        Tool = ToolKind.Freehand;
    }

    /// Takes the text run off the page without keeping it.
    public void CancelText()
    {
        if (textBefore is null)
        {
            return;
        }

        // The page is restored before the run ends, while the snapshot is still held.
        ActiveImage.Restore(textBefore);
        EndText();
        Raise(ChangeKind.PageContent, ActivePage);
    }

    private void EndText()
    {
        textBefore = null;
        TextZone = null;
        if (gesture is Gesture.TextZone or Gesture.TextMove or Gesture.TextResize)
        {
            gesture = Gesture.None;
        }
        textWindowOpen = false;
        Raise(ChangeKind.Overlay);
        TextEnded?.Invoke(this, EventArgs.Empty);
    }

    /// Repaints the text over the page as it was when the run began.
    private void RenderText()
    {
        if (textBefore is null)
        {
            return;
        }

        var image = ActiveImage;
        // Drawn over the snapshot each time, so earlier text is replaced.
        image.Restore(textBefore);
        StampText(image);
        Raise(ChangeKind.PageContent, ActivePage);
        Raise(ChangeKind.Overlay);
    }

    private void StampText(IndexedImage image)
    {
        if (TextZone is not var (x0, y0, x1, y1)
            || TextMask(x1 - x0 + 1, y1 - y0 + 1) is not { } mask)
        {
            return;
        }

        var width = x1 - x0 + 1;
        var height = y1 - y0 + 1;
        for (var y = 0; y < height; y++)
        {
            for (var x = 0; x < width; x++)
            {
                // The mask is row-major, one flag per box pixel.
                if (mask[y * width + x])
                {
                    image.Plot(x0 + x, y0 + y, PrimaryInk);
                }
            }
        }
    }

    /// What one rendered character pixel covers, in screen terms.
    private double PixelAspect => 2.0 / ScreenModeInfo.PixelWidthUnits(Format.Mode);

    private bool[]? TextMask(int w, int h)
    {
        if (Text.Source == TextSource.System)
        {
            return SystemFontLibrary.Render(
                Text.SystemFontName, Text.SystemSize, Text.Content, w, h, Text.Align, PixelAspect);
        }

        var font = Text.Font;
        return font is null ? null : TextLayout.Render(font, Text.Content, w, h, Text.Align, Text.Scale);
    }

    private static (int X0, int Y0, int X1, int Y1) Normalise(int x0, int y0, int x1, int y1)
        => (Math.Min(x0, x1), Math.Min(y0, y1), Math.Max(x0, x1), Math.Max(y0, y1));
}
