using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TitanPaint.App.Services;
using TitanPaint.Core.Hardware;
using TitanPaint.Core.Imaging;
using TitanPaint.Core.Projects;
using TitanPaint.Core.Tools;

namespace TitanPaint.App.ViewModels;

/// Editor state: the current project, tools, colours and zoom.
public sealed partial class MainViewModel : ObservableObject
{
    /// The zoom steps, in half screen pixels per picture unit.
    public static readonly int[] ZoomLevels =
        [1, 2, 3, 4, 6, 8, 10, 12, 16, 20, 24, 32];

    /// <summary>
    /// Index into nothing: the zoom itself in half screen pixels per picture unit, so 3 shows each
    /// unit at 1.5 screen pixels; it need not be one of ZoomLevels, and ZoomIn and ZoomOut step to
    /// the nearest level either side.
    /// </summary>
    public const int DefaultZoom = 3;

    /// <summary>
    /// Setting this runs OnToolChanged, which cancels any gesture, may refuse rotate or scale
    /// without a brush, and remembers the tool to return to after a brush gesture.
    /// </summary>
    [ObservableProperty] private ToolKind tool;

    /// <summary>
    /// Starts at 1 with paper 0, the same pair SetProject puts back for every new or loaded
    /// project.
    /// </summary>
    [ObservableProperty] private byte primaryInk = 1;

    [ObservableProperty] private byte secondaryInk;

    [ObservableProperty] private int zoom = DefaultZoom;

    [ObservableProperty] private bool isModified;

    [ObservableProperty] private string? filePath;

    [ObservableProperty] private string cursorText = "";

    [ObservableProperty] private string basicText = "";

    [ObservableProperty] private string addressText = "";

    [ObservableProperty] private string inkText = "";

    // The picture editing side all pages share.
    public ProjectHistory History { get; } = new(100);
    /// <summary>
    /// Raised with a ChangeKind and a page number, or -1 when the change is not about one page; the
    /// view redraws from these.
    /// </summary>
    public event EventHandler<ProjectChangedEventArgs>? Changed;

    private readonly AppSettings settings;
    public Project Project { get; private set; }
    public GridOptions Grid { get; }
    public AnimationViewModel Animation { get; }
    public ScreenFormat Format => Project.Format;
    public Palette Palette => Project.Palette;
    public int ActivePage => Project.ActivePageIndex;
    public IndexedImage ActiveImage => Project.ActivePage.Image;

    public MainViewModel(AppSettings settings)
    {
        this.settings = settings;
        // A Classic machine in mode 0 until a project is created or loaded; a null palette lets
        // Project choose its own.
        Project = new Project(MachineKind.Classic, ScreenFormat.Standard(ScreenMode.Mode0), palette: null);
        // Any history change can flip whether undo or redo is possible, so both commands are told.
        History.Changed += (_, _) => NotifyHistoryCommands();
        // Each tick sprays at the last pointer position; SprayAt does nothing unless a paint
        // gesture is running.
        sprayTimer.Tick += (_, _) => SprayAt(lastX, lastY);
        Loc.LanguageChanged += (_, _) => RefreshTexts();
        Grid = new GridOptions(settings);
        // Created after Grid and settings are in place; SetProject uses Animation?. for the calls
        // made before this line.
        Animation = new AnimationViewModel(this);
        InitText(settings);
        InitPaintModes(settings);
    }

    // How the colours are shown: as the hardware shows them or as monitor RGB.
    public DisplayProfile Profile =>
        MonitorRendering ? DisplayProfile.Monitor : DisplayProfile.Reference;

    /// Off is the hardware picture, as a CPC would show it.
    public bool MonitorRendering
    {
        get => settings.MonitorRendering;
        set
        {
            if (settings.MonitorRendering == value)
            {
                return;
            }

            settings.MonitorRendering = value;
            settings.Save();
            OnPropertyChanged(nameof(MonitorRendering));
            // The palette event makes the view redraw every colour under the new display profile.
            Raise(ChangeKind.Palette);
        }
    }

    /// The interface language, by culture name.
    public string Language
    {
        get => Loc.Language;
        set
        {
            if (Loc.Language == value)
            {
                return;
            }

            // The interface texts change through Loc.LanguageChanged, which the constructor ties
            // to RefreshTexts.
            Loc.Apply(value);
            settings.Language = value;
            settings.Save();
            OnPropertyChanged(nameof(Language));
        }
    }

    // Pointer position over the picture, -1 when it is outside.

    private int hoverX = -1;
    private int hoverY = -1;
    private bool hovering;

    public string FormatText =>
        string.Join("  ·  ",
            Loc.Get(Project.Machine == MachineKind.Classic ? "Machine.Classic" : "Machine.Plus"),
            $"MODE {(int)Format.Mode}",
            $"{Format.Width}×{Format.Height}",
            Loc.Get(Format.Layout switch
            {
                ScreenLayout.Overscan => "Status.Overscan",
                ScreenLayout.Sprites => "Status.Sprites",
                _ => "Status.Standard",
            }));

    /// <summary>
    /// The second argument asks Loc for the status-line form of the page name.
    /// </summary>
    public string PageText => Loc.PageName(ActivePage, true);

    public string ZoomText => Loc.Format("Status.Zoom", Zoom);

    /// Starts a new drawing in the format's standard ink order.
    public void NewProject(MachineKind machine, ScreenFormat format)
    {
        SetProject(
            new Project(
                machine,
                format,
                palette: null),
            path: null);
    }

    public void LoadProject(Project project, string? path)
    {
        SetProject(project, path);
        RememberFile(path);
    }

    /// Newest first. Keeps the list in settings.
    public IReadOnlyList<string> RecentFiles => settings.RecentFiles;

    private void RememberFile(string? path)
    {
        // An untitled project, which LoadProject passes through with a null path, is no file.
        if (path is null) return;
        var recent = settings.RecentFiles;
        // Paths compare without case, so one file opened under two spellings stays one entry.
        recent.RemoveAll(p => string.Equals(p, path, StringComparison.OrdinalIgnoreCase));
        recent.Insert(0, path);
        // The list holds at most 8 entries: a ninth insert drops the oldest.
        if (recent.Count > 8)
        {
            recent.RemoveRange(8, recent.Count - 8);
        }
        settings.Save();
    }

    private void SetProject(Project project, string? path)
    {
        // The preview and any stroke are taken off the old project first, while their snapshots
        // still match its pages.
        AbandonRetouch();
        CancelStroke();
        Project = project;
        // The brush goes before the history is cleared; clearing it also turns brush mode off.
        SetBrush(null);
        // Undo records refer to pages of the old project, so they cannot outlive it.
        History.Clear();
        PrimaryInk = 1;
        SecondaryInk = 0;
        FilePath = path;
        IsModified = false;
        // The batch shrinks back to the newly shown page only.
        selectedPages.Clear();
        selectedPages.Add(ActivePage);
        FollowShownPage(ActivePage);
        OnPropertyChanged(nameof(ActivePage));
        OnPropertyChanged(nameof(IsClassic));
        OnPropertyChanged(nameof(IsSprites));
        OnPropertyChanged(nameof(IsScreen));
        if (project.Format.IsSprites)
        {
            // Sprites are drawn on a 16×16 grid.
            Grid.SetCell(ScreenFormat.SpriteSize, ScreenFormat.SpriteSize);
        }
        RefreshTexts();
        // The null check covers the constructor, which calls this path before Animation is set.
        Animation?.Reset();
        Raise(ChangeKind.Project);
    }

    /// What the title bar and recent files show.
    public string DocumentName =>
        FilePath is null ? Loc.Get("File.Untitled") : Path.GetFileName(FilePath);

    public string WindowTitle => (IsModified ? "• " : "") + DocumentName + " — TITAN Paint";

    public bool IsClassic => Project.Machine == MachineKind.Classic;

    public bool IsSprites => Format.IsSprites;

    public bool IsScreen => !Format.IsSprites;

    public void MarkSaved(string path)
    {
        FilePath = path;
        IsModified = false;
        RememberFile(path);
    }

    /// Paste or open over the active page.
    public void ImportIntoActivePage(IndexedImage image, Palette palette)
    {
        AbandonRetouch();
        CancelStroke();
        var before = ActiveImage.Snapshot();
        // Same palette: only the pixels change, recorded as one plain page edit.
        if (palette.Equals(Palette))
        {
            ActiveImage.Restore(image.Pixels);
            CommitPageEdit(ActivePage, before);
            return;
        }

        var edits = new List<(int Pen, HardwareColor Before, HardwareColor After)>();
        // Pens 0 to 16, which is 17 entries, all copied whatever the mode's ink count.
        for (var pen = 0; pen <= Palette.BorderPen; pen++)
        {
            edits.Add((pen, Palette[pen], palette[pen]));
            Palette[pen] = palette[pen];
        }
        ActiveImage.Restore(image.Pixels);
        // Palette and pixels go into one history entry, so a single undo takes both back.
        History.RecordColours(ActivePage, edits, before, ActiveImage.Snapshot());
        IsModified = true;
        Raise(ChangeKind.Palette);
        // A palette change recolours every page, so all 8 are redrawn, not just the active one.
        for (var page = 0; page < Project.PageCount; page++)
        {
            Raise(ChangeKind.PageContent, page);
        }
        RefreshInkText();
    }

    [RelayCommand]
    private void SelectPage(object? page)
    {
        // The command parameter may arrive as a string or a boxed number from XAML; both convert
        // invariantly.
        var index = Convert.ToInt32(page, CultureInfo.InvariantCulture);
        // The unsigned cast turns a negative index into a huge one, so a single compare rejects
        // both ends of 0 to 7.
        if (index == ActivePage || (uint)index >= Project.PageCount)
        {
            return;
        }

        // Text, a stroke and a retouch preview are lifted off the old pages before the index
        // moves, and put back after.
        LeaveScreens();
        LeaveRetouchScreens();
        Project.ActivePageIndex = index;
        FollowShownPage(index);
        OnPropertyChanged(nameof(ActivePage));
        OnPropertyChanged(nameof(PageText));
        EnterScreens();
        EnterRetouchScreens();
        // Undo and redo depend on which pages are in the batch, which can change with the shown
        // page.
        NotifyHistoryCommands();
        Raise(ChangeKind.ActivePage);
    }

    [RelayCommand]
    private void ClearPage()
    {
        AbandonRetouch();
        CancelStroke();
        // Every batch page is filled with the paper ink, each as its own undo step.
        foreach (var page in BatchPages)
        {
            var image = Project.Pages[page].Image;
            var before = image.Snapshot();
            image.Fill(SecondaryInk);
            CommitPageEdit(page, before);
        }
    }

    [RelayCommand]
    private void SelectTool(ToolKind kind)
    {
        // Changing tool cancels the live picture the user is dragging.
        Tool = kind;
    }

    [RelayCommand]
    private void SwapInks()
    {
        (PrimaryInk, SecondaryInk) = (SecondaryInk, PrimaryInk);
    }

    /// Palette clicks, with the right button choosing the paper ink.
    public void SelectInk(int ink, bool secondary)
    {
        // Inks beyond the mode's count are ignored; the unsigned cast also rejects negatives.
        if ((uint)ink >= Format.InkCount)
        {
            return;
        }

        if (secondary)
        {
            SecondaryInk = (byte)ink;
        }
        else
        {
            PrimaryInk = (byte)ink;
        }
    }

    /// A palette click; in brush mode it also recolours the brush as a
    /// silhouette in the chosen ink.
    public void ChooseInkFromPalette(int ink)
    {
        SelectInk(ink, false);
        // Only when the click really took the ink and it differs from paper; a silhouette in the
        // paper ink would vanish.
        if (BrushMode && brush is not null && PrimaryInk == ink && ink != SecondaryInk)
        {
            // keepMode stops SetBrush from turning brush mode on again, which it does for new
            // brushes.
            SetBrush(brush.Silhouette(SecondaryInk, (byte)ink), keepMode: true);
        }
    }

    /// Sets one pen's hardware colour as an undoable step.
    public void SetPenColor(int pen, HardwareColor color)
    {
        // Setting a pen to its own colour records no undo step and does not mark the project
        // modified.
        if (Palette[pen] == color)
        {
            return;
        }

        var previous = Palette[pen];
        Palette[pen] = color;
        // No pixel snapshots: only a pen colour changed, so the record carries the colour pair
        // alone.
        History.RecordColours(
            ActivePage,
            [(pen, previous, color)],
            pixelsBefore: null,
            pixelsAfter: null);
        IsModified = true;
        RefreshInkText();
        Raise(ChangeKind.Palette);
    }

    /// Takes over every pen of another palette for the same machine, as one undoable step.
    public void ReplacePalette(Palette palette)
    {
        // A palette of another machine, or an equal one, is ignored without a history entry.
        if (palette.Machine != Project.Machine || palette.Equals(Palette))
        {
            return;
        }

        var edits = new List<(int Pen, HardwareColor Before, HardwareColor After)>();
        for (var pen = 0; pen <= Palette.BorderPen; pen++)
        {
            edits.Add((pen, Palette[pen], palette[pen]));
            Palette[pen] = palette[pen];
        }
        History.RecordColours(ActivePage, edits, pixelsBefore: null, pixelsAfter: null);
        IsModified = true;
        RefreshInkText();
        Raise(ChangeKind.Palette);
    }

    /// Moves an ink to another place in the palette, renumbering every page.
    /// Sprite ink 0 stays where it is.
    public void MoveInk(int from, int to)
    {
        if (from == to)
        {
            return;
        }

        // In sprite mode ink 0 cannot be moved, neither away from nor onto place 0.
        if (Format.IsSprites && (from == 0 || to == 0))
        {
            return;
        }

        AbandonRetouch();
        CancelStroke();
        // Project returns the old-to-new ink map; the history, brush and chosen inks must all be
        // renumbered by the same map.
        var map = Project.MoveInk(from, to);
        // Older history entries are rewritten first so undoing them later uses the new numbering.
        History.Renumber(map);
        History.RecordInkMove(ActivePage, from, to);
        FollowRenumbering(map);
        IsModified = true;
        Raise(ChangeKind.Palette);
        for (var page = 0; page < Project.PageCount; page++)
        {
            Raise(ChangeKind.PageContent, page);
        }
    }

    /// The brush and the chosen inks follow a renumbering of the inks.
    private void FollowRenumbering(byte[] map)
    {
        if (brush is not null)
        {
            SetBrush(brush.Remap(map), keepMode: true);
        }

        // For example, moving ink 2 to place 5 with primary 2 gives map[2] = 5, so the primary
        // stays the same colour.
        PrimaryInk = map[PrimaryInk];
        SecondaryInk = map[SecondaryInk];
    }

    /// Undo and redo act on every page of the batch.
    [RelayCommand(CanExecute = nameof(CanUndo))]
    private void Undo()
    {
        // Undo while typing text removes the text run instead of stepping back in the history.
        if (IsTextActive)
        {
            CancelText();
            return;
        }

        // Undoing over a live preview just drops the preview.
        if (IsRetouchPreview)
        {
            AbandonRetouch();
            return;
        }

        CancelStroke();
        // Each batch page steps back in its own history; the result of each goes through
        // AfterHistory.
        foreach (var page in BatchPages)
        {
            AfterHistory(History.Undo(Project, page));
        }
    }

    /// <summary>
    /// Enabled when at least one batch page has something to undo.
    /// </summary>
    private bool CanUndo() => BatchPages.Any(History.CanUndo);

    [RelayCommand(CanExecute = nameof(CanRedo))]
    private void Redo()
    {
        AbandonRetouch();
        CancelStroke();
        foreach (var page in BatchPages)
        {
            AfterHistory(History.Redo(Project, page));
        }
    }

    private bool CanRedo() => BatchPages.Any(History.CanRedo);

    /// Commands watch the whole history, so all of them get told.
    private void NotifyHistoryCommands()
    {
        UndoCommand.NotifyCanExecuteChanged();
        RedoCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// A null map means nothing was undone; an empty map means an edit that moved no ink.
    /// </summary>
    private void AfterHistory(byte[]? map)
    {
        if (map is null)
        {
            return;
        }

        // A non-empty map comes from an ink move, and the brush and inks must follow it.
        if (map.Length > 0)
        {
            // Ink entries undone or redone needed renumbering.
            FollowRenumbering(map);
        }

        IsModified = true;
        Raise(ChangeKind.Palette);
        // Palette and page edits are not told apart here, so every page and the palette are
        // redrawn.
        for (var page = 0; page < Project.PageCount; page++)
        {
            Raise(ChangeKind.PageContent, page);
        }
        RefreshInkText();
    }

    [RelayCommand]
    private void ZoomIn()
        => Zoom = ZoomLevels.FirstOrDefault(z => z > Zoom, ZoomLevels[^1]);

    [RelayCommand]
    private void ZoomOut()
        => Zoom = ZoomLevels.LastOrDefault(z => z < Zoom, ZoomLevels[0]);

    /// Screen pixels per doubled unit, for laying out the picture canvas.
    public double Scale => Zoom / 2.0;

    /// A drawing you cut or import, pasted back with the image tools.
    public Brush? Brush => brush;
    public bool HasBrush => brush is not null;

    /// What is drawn on the screen instead of the real picture: a live
    /// preview of a brush at the pointer, placed from the top-left corner.
    public Brush? OverlayBrush { get; private set; }
    public int OverlayBrushX { get; private set; }
    public int OverlayBrushY { get; private set; }

    // Brush rubberbands shown while all this is being done.
    public (int X0, int Y0, int X1, int Y1)? CutRectangle { get; private set; }

    public IReadOnlyList<(int X, int Y)>? LassoPath => lassoPath;

    /// Angle shown by the rubberband, whether the handle or tool snapped it.
    public double RotationAngle => rotationAngle;

    public double ScaleFactor => scaleFactor;

    public string HandleInfo => gesture == Gesture.Scale
        ? "×" + scaleFactor.ToString("0.##", CultureInfo.CurrentCulture)
        : $"{rotationAngle:0}°";

    /// Handle at the pivot and pointer while an adjustment is being made.
    public (int PivotX, int PivotY, int X, int Y)? RotationHandle
    {
        get;
        private set;
    }

    private Gesture gesture;
    /// <summary>
    /// NaN until the first rotation, so the first rotated angle always counts as a change.
    /// </summary>
    private double rotationAngle = double.NaN;
    private double scaleFactor = 1.0;

    /// <summary>
    /// Only a paint gesture counts; cut, lasso and the others leave this false.
    /// </summary>
    private bool stroking => gesture == Gesture.Paint;

    private StrokeTarget[] targets = Array.Empty<StrokeTarget>();

    [RelayCommand] private void PixelMode() => BrushMode = false;

    [RelayCommand(CanExecute = nameof(CanUseBrush))]
    private void ToggleBrushMode() => BrushMode = !BrushMode && HasBrush;

    [RelayCommand(CanExecute = nameof(CanUseBrush))]
    private void FlipBrushHorizontal() => SetBrush(brush?.FlipHorizontal());

    [RelayCommand(CanExecute = nameof(CanUseBrush))]
    private void FlipBrushVertical() => SetBrush(brush?.FlipVertical());

    [RelayCommand(CanExecute = nameof(CanUseBrush))]
    private void RotateBrush() => Tool = ToolKind.BrushRotate;

    [RelayCommand(CanExecute = nameof(CanUseBrush))]
    private void ScaleBrush() => Tool = ToolKind.BrushScale;

    private bool CanUseBrush() => HasBrush;

    [RelayCommand]
    private void CopyScreenToBrush()
    {
        CancelStroke();
        // Cut takes inclusive corners, so the last pixel is at width minus one.
        var screen = Brush.Cut(ActiveImage, 0, 0, Format.Width - 1, Format.Height - 1);
        if (screen is null)
        {
            return;
        }

        SetBrush(screen);
        Tool = ToolKind.Freehand;
    }

    [RelayCommand]
    private void DuplicatePage(object? target)
    {
        var page = Convert.ToInt32(target, CultureInfo.InvariantCulture);
        // Copying onto itself or to a page outside 0 to 7 is ignored.
        if (page == ActivePage
            || (uint)page >= Project.PageCount)
        {
            return;
        }

        AbandonRetouch();
        CancelStroke();
        var image = Project.Pages[page].Image;
        var before = image.Snapshot();
        image.CopyFrom(ActiveImage);
        CommitPageEdit(page, before);
    }

    public void DuplicatePageToAll()
    {
        AbandonRetouch();
        CancelStroke();
        // Each page is its own undo step, and pages that already matched record nothing.
        for (var page = 0; page < Project.PageCount; page++)
        {
            if (page == ActivePage)
            {
                continue;
            }

            var image = Project.Pages[page].Image;
            var before = image.Snapshot();
            image.CopyFrom(ActiveImage);
            CommitPageEdit(page, before);
        }
    }

    /// Clipboard and file imports become the brush and switch to it.
    private void SetBrush(Brush? value, bool keepMode = false)
    {
        // A brush gesture sets the field directly instead, to avoid these notifications on every
        // pointer move.
        brush = value;
        if (value is null)
        {
            // No brush, no switching mode: its buttons go away too.
            BrushMode = false;
        }
        else if (!keepMode)
        // A new brush turns brush mode on.
        {
            BrushMode = true;
        }

        OnPropertyChanged(nameof(Brush));
        OnPropertyChanged(nameof(HasBrush));
        ToggleBrushModeCommand.NotifyCanExecuteChanged();
        FlipBrushHorizontalCommand.NotifyCanExecuteChanged();
        FlipBrushVerticalCommand.NotifyCanExecuteChanged();
        RotateBrushCommand.NotifyCanExecuteChanged();
        ScaleBrushCommand.NotifyCanExecuteChanged();
        RefreshOverlay();
    }

    [RelayCommand]
    private void ToggleTileMode() => TileMode = !TileMode;

    // Everything the pointer does to the active picture.

    // Active stroke: where the pointer was pressed and where it is now.
    private int anchorX, anchorY, lastX, lastY;
    private Action<int, int>? strokePlot;
    private byte strokeInk;
    private byte[]? strokeBefore;
    private List<(int X, int Y)>? lassoPath;
    private bool strokeSecondary;
    private readonly Random random = new();
    /// <summary>
    /// A puff every 30 ms for as long as the button is held.
    /// </summary>
    private readonly DispatcherTimer sprayTimer = new() { Interval = TimeSpan.FromMilliseconds(30) };

    /// Clears the cut area on every batch page, each as its own undo step.
    private void ClearCutArea(Action<IndexedImage> clear)
    {
        // The paper ink left behind when a drawing is picked up.
        foreach (var page in BatchPages)
        {
            var image = Project.Pages[page].Image;
            var before = image.Snapshot();
            clear(image);
            CommitPageEdit(page, before);
        }
    }

    private PaintFilter? strokeFilter, shapeFilter;

    /// Ends a cut, lasso, rotate or scale gesture; a new brush switches
    /// to `next`, otherwise the tool from before the gesture comes back.
    private void EndBrushGesture(Brush? result, ToolKind? next = null)
    {
        // The gesture is cleared before the tool changes, so OnToolChanged's CancelStroke finds
        // nothing to undo.
        gesture = Gesture.None;
        lassoPath = null;
        CutRectangle = null;
        RotationHandle = null;
        // Setting the source to null drops the brush kept for cancelling a rotate or scale.
        rotationSource = null;
        scaleFactor = 1.0;
        if (result is not null)
        {
            SetBrush(result);
        }

        // The next tool is used only when a brush came out; an empty cut returns to the tool from
        // before.
        Tool = result is not null && next is not null ? next.Value : toolBeforeGesture;
        RefreshOverlay();
    }

    private double HandleAngle(int pivotX, int pivotY, int x, int y, bool snap)
    {
        // Distances in screen units, so the circle is round on screen.
        var dx = (x - pivotX) * ScreenModeInfo.PixelWidthUnits(Format.Mode);
        var dy = (y - pivotY) * 2.0;
        // Within 6 screen units of the pivot the angle stays 0, so a jittery start does not spin
        // the brush.
        if (dx * dx + dy * dy < 36)
        {
            return 0;
        }
        var angle = Math.Atan2(dy, dx) * 180.0 / Math.PI;
        return snap
            ? Math.Round(angle / 15.0) * 15.0
            : Math.Round(angle);
    }

    private double HandleScale(int pivotX, int pivotY, int x, int y, bool snap)
    {
        // Right and up grow the brush, left and down shrink it: 160 screen units one way gives
        // ×10.
        var dx = (x - pivotX) * ScreenModeInfo.PixelWidthUnits(Format.Mode) - (y - pivotY) * 2.0;
        // 10^(dx/160) ranges from 0.1 to 10; 80 units to the right gives about ×3.16.
        var factor = Math.Clamp(Math.Pow(10, dx / 160), 0.1, 10);
        if (snap)
        {
            // Snapping picks whole factors or their reciprocals: 3.16 becomes 3, 0.4 becomes 1/2.
            factor = factor >= 1 ? Math.Round(factor) : 1 / Math.Round(1 / factor);
        }

        return Math.Round(factor, 2);
    }

    /// Button pressed on the picture: starts the current tool's gesture.
    public void StrokeBegin(int x, int y, bool secondary)
    {
        // A second button during a gesture and pointer input during playback are ignored.
        if (gesture != Gesture.None || Animation.IsPlaying)
        {
            return;
        }

        // While a zone is being chosen, the pointer draws the zone instead of any tool.
        if (IsDrawingZone)
        {
            lastX = anchorX = x;
            lastY = anchorY = y;
            ZoneBegin(x, y);
            return;
        }

        var image = ActiveImage;
        var ink = secondary ? SecondaryInk : PrimaryInk;
        lastX = anchorX = x;
        lastY = anchorY = y;
        switch (Tool)
        {
            case ToolKind.Pipette:
                PickInk(x, y, secondary);
                return;

            case ToolKind.Fill:
                // A fill starting outside the picture does nothing on any page.
                if (!image.Contains(x, y))
                {
                    return;
                }
                foreach (var page in BatchPages)
                {
                    var target = Project.Pages[page].Image;
                    var before = target.Snapshot();
                    // Each page gets its own filter, since filters keep state while plotting.
                    var fillFilter = FilterFor(secondary);
                    if (fillFilter is not null)
                    {
                        // What gets changed depends on the ink being clicked.
                        Raster.FloodRegion(
                            target, x, y,
                            (px, py) => fillFilter.Plot(target, px, py, ink));
                    }
                    else
                    {
                        // With no filter, a plain flood fill with the ink.
                        Raster.FloodFill(target, x, y, ink);
                    }
                    CommitPageEdit(page, before);
                }
                return;

            case ToolKind.BrushCut:
                gesture = Gesture.Cut;
                strokeSecondary = secondary;
                CutRectangle = (x, y, x, y);
                RefreshOverlay();
                return;

            case ToolKind.Text:
                TextBegin(x, y);
                return;

            case ToolKind.BrushLasso:
                gesture = Gesture.Lasso;
                strokeSecondary = secondary;
                lassoPath = [(x, y)];
                RefreshOverlay();
                return;

            // Brush adjustment: the picture frozen, only the drawing turned.
            case ToolKind.BrushRotate:
                if (brush is null)
                {
                    return;
                }
                gesture = Gesture.Rotate;
                // The starting brush is kept so each step rotates the original; angles do not add
                // up.
                rotationSource = brush;
                rotationAngle = 0;
                RotationHandle = (x, y, x, y);
                ShowBrushAt(brush, x, y);
                return;

            case ToolKind.BrushScale:
                if (brush is null)
                {
                    return;
                }
                gesture = Gesture.Scale;
                rotationSource = brush;
                scaleFactor = 1;
                RotationHandle = (x, y, x, y);
                ShowBrushAt(brush, x, y);
                return;
        }

        // Everything not handled above is a painted stroke or shape, committed when the button
        // comes up.
        gesture = Gesture.Paint;
        strokeInk = ink;
        strokeSecondary = secondary;
        // Must run after strokeInk and strokeSecondary are set, since the plot actions read them.
        TargetBatch();
        switch (Tool)
        {
            case ToolKind.Pencil:
            case ToolKind.Freehand:
            case ToolKind.Sponge or ToolKind.Shade or ToolKind.Darken:
                // A click without a drag still leaves a dot.
                strokePlot!(x, y);
                break;
            case ToolKind.Spray:
                SprayAt(x, y);
                sprayTimer.Start();
                break;
            default:
                foreach (var target in targets)
                {
                    DrawShape(target, x, y);
                }
                break;
        }
        RaiseTargets();
    }

    /// Every page the stroke paints, each with its own undo record.
    private void TargetBatch()
    {
        // The active page comes first in BatchPages, so targets[0] is the shown page.
        targets = BatchPages.Select(p => new StrokeTarget(p, Project.Pages[p].Image)).ToArray();
        // The shown page's snapshot, used by the recolour overlay to read the picture before the
        // stroke.
        strokeBefore = targets[0].Before;
        foreach (var target in targets)
        {
            target.Plot = PlotFor(strokeInk, strokeSecondary, target);
        }
        var all = targets;
        // A single page is plotted directly to save the loop.
        strokePlot = all.Length == 1
            ? all[0].Plot
            : (x, y) => { foreach (var target in all) target.Plot(x, y); };
    }

    /// Freehand and pencil work a line continuously, spray counts as a trail.
    private bool DrawsTrail => Tool is ToolKind.Pencil or ToolKind.Freehand or
        ToolKind.Sponge or ToolKind.Shade or ToolKind.Darken or ToolKind.Spray;

    /// Before the shown page changes: takes the text run and any stroke
    /// in progress off the pages.
    private void LeaveScreens()
    {
        // The text run comes off the page it was on.
        if (textBefore is not null)
        {
            ActiveImage.Restore(textBefore);
            Raise(ChangeKind.PageContent, ActivePage);
        }

        if (gesture != Gesture.Paint)
        {
            return;
        }

        // Trail pixels already drawn are kept as an undo step; shapes are taken back off.
        foreach (var target in targets)
        {
            if (DrawsTrail)
            {
                CommitPageEdit(target.Page, target.Before);
            }
            else
            // A shape still drawing goes back to its start.
            {
                target.Image.Restore(target.Before);
                Raise(ChangeKind.PageContent, target.Page);
            }
        }
        // EnterScreens builds new targets for the new batch.
        targets = Array.Empty<StrokeTarget>();
    }

    /// After the shown page changed: the text run and the stroke go on over the new pages.
    private void EnterScreens()
    {
        // The text run goes on over the newly shown page.
        if (textBefore is not null)
        {
            // A fresh snapshot of the new page before the text is stamped, so Restore takes back
            // only the text.
            textBefore = ActiveImage.Snapshot();
            RenderText();
        }

        if (gesture != Gesture.Paint)
        {
            return;
        }

        // The stroke goes on over the new pages with new before-snapshots.
        TargetBatch();
        // Spray waits for its timer rather than puffing again straight away.
        if (Tool != ToolKind.Spray)
        {
            if (DrawsTrail)
            {
                strokePlot!(lastX, lastY);
            }
            else
            {
                foreach (var target in targets)
                {
                    DrawShape(target, lastX, lastY);
                }
            }
        }
        RaiseTargets();
    }

    private void RaiseTargets()
    {
        foreach (var target in targets)
        {
            Raise(ChangeKind.PageContent, target.Page);
        }
    }

    private Action<int, int> PlotFor(byte ink, bool secondary, StrokeTarget target)
    {
        var image = target.Image;
        // The fields are shared, so the last batch page's settings are the ones DrawShape reads.
        strokeFilter = null;
        // Worked out before the retouch check, so filled shapes read the current recolour and
        // dither settings.
        shapeFilter = FilterFor(secondary);

        // Retouch brushes go first.
        var retouch = RetouchPlot(target, secondary);
        // A retouch brush replaces normal plotting, brush stamping and modes.
        if (retouch is not null)
        {
            return retouch;
        }

        // A picked-up drawing stamps in its own colours when brush mode
        // is on.
        if (BrushMode && brush is { } current && ToolKindInfo.UsesBrush(Tool))
        {
            // The paper ink is the stamp's transparent colour; the secondary button stamps a
            // silhouette in paper.
            var transparent = SecondaryInk;
            byte? silhouette = secondary ? SecondaryInk : null;
            var recolour = RecolorArea(secondary, target.Before);
            return (x, y) => current.Stamp(image, x, y, transparent, silhouette, recolour);
        }

        // Pencils and shapes plot through the filter only when no brush is stamped.
        strokeFilter = shapeFilter;
        if (TileMode)
        {
            return TilePlot(ink, target);
        }

        var filter = strokeFilter;
        return filter is null
            ? (x, y) => image.Plot(x, y, ink)
            : (x, y) => filter.Plot(image, x, y, ink);
    }

    /// One cell pattern, repeated over the whole picture: each position in
    /// the cell is plotted once per stroke, everywhere it repeats.
    private Action<int, int> TilePlot(byte ink, StrokeTarget target)
    {
        var image = target.Image;
        // Cell size is clamped to the picture, so a grid larger than the image is one cell.
        var cellW = Math.Clamp(Grid.CellWidth, 1, image.Width);
        var cellH = Math.Clamp(Grid.CellHeight, 1, image.Height);
        // One flag per cell position, kept for the whole stroke.
        var done = new bool[cellW * cellH];
        // Shape redraws clear this to start over.
        target.TileDone = done;
        var filter = strokeFilter;
        return (x, y) =>
        {
            // The double modulo keeps the offset positive: x = -3 with a cell of 8 gives 5.
            var ox = ((x % cellW) + cellW) % cellW;
            var oy = ((y % cellH) + cellH) % cellH;
            // Each position is plotted once per stroke, so a dither filter does not work over
            // pixels twice.
            if (done[oy * cellW + ox])
            {
                return;
            }
            done[oy * cellW + ox] = true;
            for (var py = oy; py < image.Height; py += cellH)
            {
                for (var px = ox; px < image.Width; px += cellW)
                {
                    if (filter is null)
                    {
                        image.Plot(px, py, ink);
                    }
                    else
                    {
                        filter.Plot(image, px, py, ink);
                    }
                }
            }
        };
    }

    /// Pointer moved: extends a trail by line or recomputes a shape.
    public void StrokeMove(int x, int y, bool constrain = false)
    {
        switch (gesture)
        {
            case Gesture.Cut:
                CutRectangle = (anchorX, anchorY, x, y);
                RefreshOverlay();
                break;

            case Gesture.Lasso:
                // The lasso path always holds its starting point, so [^1] has an entry.
                var last = lassoPath![^1];
                // The same point twice in a row is not added.
                if (last.X != x || last.Y != y)
                {
                    lassoPath.Add((x, y));
                }
                RefreshOverlay();
                break;

            case Gesture.Rotate:
            {
                var angle = HandleAngle(anchorX, anchorY, x, y, constrain);
                RotationHandle = (anchorX, anchorY, x, y);
                // Only a new angle rebuilds the brush; an unchanged one leaves it as it is.
                if (angle != rotationAngle)
                {
                    rotationAngle = angle;
                    // Rotated with the mode's pixel width and a row height of 2, so the brush
                    // turns as seen on screen.
                    brush = rotationSource!.Rotate(angle, ScreenModeInfo.PixelWidthUnits(Format.Mode), ScreenModeInfo.PixelHeightUnits);
                }
                ShowBrushAt(brush!, anchorX, anchorY);
                break;
            }

            case Gesture.Scale:
            {
                var factor = HandleScale(anchorX, anchorY, x, y, constrain);
                RotationHandle = (anchorX, anchorY, x, y);
                if (factor != scaleFactor)
                {
                    scaleFactor = factor;
                    brush = rotationSource!.Scale(factor);
                }
                ShowBrushAt(brush!, anchorX, anchorY);
                break;
            }

            case Gesture.Zone:
                ZoneMove(x, y);
                break;

            case Gesture.TextZone:
            case Gesture.TextMove:
            case Gesture.TextResize:
                TextMove(x, y);
                break;

            case Gesture.Paint:
                switch (Tool)
                {
                    case ToolKind.Pencil:
                        strokePlot!(x, y);
                        break;
                    case ToolKind.Freehand:
                    case ToolKind.Sponge or ToolKind.Shade or ToolKind.Darken:
                        // A line from the last point, so fast moves leave no gaps.
                        Raster.Line(lastX, lastY, x, y, strokePlot!);
                        break;
                    case ToolKind.Spray:
                        // The spray timer sprays where the pointer is.
                        break;
                    default:
                        // Outline shapes start from the picture again.
                        foreach (var target in targets)
                        {
                            // The shape is redrawn from the snapshot each time, so earlier sizes
                            // do not remain.
                            target.Image.Restore(target.Before);
                            if (target.TileDone is { } done)
                            {
                                // The tile flags go too, or the redrawn shape would skip every
                                // cell already used.
                                done.AsSpan().Clear();
                            }
                            DrawShape(target, x, y);
                        }
                        break;
                }

                lastX = x;
                lastY = y;
                RaiseTargets();
                break;
        }
    }

    /// Button released: commits the whole stroke as one undo step.
    public void StrokeEnd()
    {
        switch (gesture)
        {
            case Gesture.Zone:
                ZoneEnd();
                break;

            case Gesture.TextZone:
            case Gesture.TextMove:
            case Gesture.TextResize:
                TextEnd();
                break;

            case Gesture.Cut:
            {
                var (x0, y0, x1, y1) = CutRectangle!.Value;
                // The cut is read from the shown page only; the secondary button also clears the
                // area on every batch page.
                var result = Brush.Cut(ActiveImage, x0, y0, x1, y1);
                if (result is not null && strokeSecondary)
                {
                    // The hole is cleared only if something was cut.
                    ClearCutArea(image => Brush.ClearCut(image, x0, y0, x1, y1, SecondaryInk));
                }
                // Picking up a drawing switches to freehand drawing with it.
                EndBrushGesture(result, ToolKind.Freehand);
                break;
            }

            case Gesture.Lasso:
            {
                var path = lassoPath!;
                var result = Brush.CutLasso(ActiveImage, path);
                if (result is not null && strokeSecondary)
                {
                    ClearCutArea(image => Brush.ClearLasso(image, path, SecondaryInk));
                }
                EndBrushGesture(result, ToolKind.Freehand);
                break;
            }

            case Gesture.Rotate or Gesture.Scale:
                // The turned or scaled drawing becomes the brush.
                EndBrushGesture(brush);
                break;

            case Gesture.Paint:
                sprayTimer.Stop();
                gesture = Gesture.None;
                strokePlot = null;
                foreach (var target in targets)
                {
                    // A page the stroke did not change records nothing.
                    CommitPageEdit(target.Page, target.Before);
                }
                targets = Array.Empty<StrokeTarget>();
                strokeBefore = null;
                break;
        }
    }

    /// Escape during a gesture: drops it, leaving the picture as it was.
    public void CancelStroke()
    {
        // A text run is dropped too, whatever gesture was running.
        CancelText();
        switch (gesture)
        {
            case Gesture.Paint:
                sprayTimer.Stop();
                gesture = Gesture.None;
                strokePlot = null;
                foreach (var target in targets)
                {
                    // Every batch page goes back to its snapshot and no history is recorded.
                    target.Image.Restore(target.Before);
                }
                RaiseTargets();
                targets = Array.Empty<StrokeTarget>();
                strokeBefore = null;
                break;

            case Gesture.Rotate or Gesture.Scale:
            case Gesture.Cut or Gesture.Lasso:
                if (gesture is Gesture.Rotate or Gesture.Scale)
                {
                    // Turning or scaling goes back to the brush it started from.
                    brush = rotationSource;
                }
                gesture = Gesture.None;
                CutRectangle = null;
                lassoPath = null;
                RotationHandle = null;
                rotationSource = null;
                RefreshOverlay();
                break;

            case Gesture.Zone:
                gesture = Gesture.None;
                break;
        }
    }

    /// The eyedropper: picks the ink under (x, y) as the primary or secondary ink.
    public void PickInk(int x, int y, bool secondary)
    {
        if (!ActiveImage.Contains(x, y))
        {
            return;
        }

        // A pixel whose ink is beyond the mode's count is not taken.
        SelectInk(ActiveImage[x, y], secondary);
    }

    /// Draws the current shape tool from the anchor to (x, y).
    private void DrawShape(StrokeTarget target, int x, int y)
    {
        var image = target.Image;
        var plot = target.Plot;
        switch (Tool)
        {
            case ToolKind.Line:
                Raster.Line(anchorX, anchorY, x, y, plot);
                break;

            case ToolKind.Rectangle:
                Raster.Rectangle(anchorX, anchorY, x, y, false, plot);
                break;

            case ToolKind.Ellipse:
                Raster.Ellipse(anchorX, anchorY, x, y, false, plot);
                break;

            case ToolKind.RectangleFilled:
                // In tile mode, or when the filter is in the plot, the plot action has to be used
                // so the tiling and filter apply.
                if (TileMode || strokeFilter is not null)
                {
                    Raster.Rectangle(anchorX, anchorY, x, y, true, plot);
                }
                else if (shapeFilter is { } filter)
                {
                    Raster.Rectangle(anchorX, anchorY, x, y, true, (px, py) => filter.Plot(image, px, py, strokeInk));
                }
                else
                {
                    // Without modes the raster fills the shape directly.
                    Raster.Rectangle(image, anchorX, anchorY, x, y, strokeInk, true);
                }
                break;

            case ToolKind.EllipseFilled:
                if (TileMode || strokeFilter is not null)
                {
                    Raster.Ellipse(anchorX, anchorY, x, y, true, plot);
                }
                else if (shapeFilter is { } filter)
                {
                    Raster.Ellipse(anchorX, anchorY, x, y, true, (px, py) => filter.Plot(image, px, py, strokeInk));
                }
                else
                {
                    Raster.Ellipse(image, anchorX, anchorY, x, y, strokeInk, true);
                }
                break;
        }
    }

    /// One puff of the spray can around (x, y), round on screen.
    private void SprayAt(int x, int y)
    {
        if (!stroking)
        {
            return;
        }

        // Round on screen: 12 screen units across, which is 3 pixels in a mode with 4-unit pixels,
        // and 6 rows of 2 units.
        var radiusX = 12.0 / ScreenModeInfo.PixelWidthUnits(Format.Mode);
        var radiusY = 6.0;
        Raster.Spray(x, y, radiusX, radiusY, 4, random, strokePlot!);
        RaiseTargets();
    }

    /// Records a page edit as an undo step, if the page changed at all.
    private void CommitPageEdit(int page, byte[] before)
    {
        var after = Project.Pages[page].Image.Snapshot();
        // An edit that changed nothing leaves no undo step and does not mark the project modified.
        if (before.AsSpan().SequenceEqual(after))
        {
            return;
        }

        History.RecordPageEdit(page, before, after);
        IsModified = true;
        Raise(ChangeKind.PageContent, page);
        RefreshInkText();
    }

    private void ShowBrushAt(Brush b, int x, int y)
    {
        OverlayBrush = b;
        // The handle point goes under the pointer; the overlay is placed by its top-left corner.
        OverlayBrushX = x - b.HandleX;
        OverlayBrushY = y - b.HandleY;
        Raise(ChangeKind.Overlay);
    }

    /// Shows the brush under the pointer when it would be used, or hides it.
    private void RefreshOverlay()
    {
        // Turning and scaling keep their own preview.
        if (gesture is Gesture.Rotate or Gesture.Scale)
        {
            return;
        }

        var adjusting = Tool is ToolKind.BrushRotate or ToolKind.BrushScale;
        if (brush is not null && hovering && (BrushMode && ToolKindInfo.UsesBrush(Tool) || adjusting))
        {
            // In recolour mode, only pixels the stamp would change are shown; during a stroke they
            // are read from its snapshot.
            var where = adjusting ? null : RecolorArea(false, strokeBefore);
            ShowBrushAt(where is null ? brush : brush.MaskedAt(ActiveImage, hoverX, hoverY, where), hoverX, hoverY);
            return;
        }

        OverlayBrush = null;
        Raise(ChangeKind.Overlay);
    }

    /// The pointer moved over the picture, or left it (null).
    public void Hover(int? x, int? y)
    {
        hoverX = x ?? -1;
        hovering = x is not null;
        hoverY = y ?? -1;
        RefreshStatus();
        // Only when a brush is, or just was, on screen is the overlay worked out again.
        if (brush is not null || OverlayBrush is not null)
        {
            RefreshOverlay();
        }
    }

    /// Picks the ink under the pointer, if it is over the picture.
    public void PickUnderPointer(bool secondary)
    {
        // A negative X means the pointer is off the picture.
        if (hoverX >= 0)
        {
            PickInk(hoverX, hoverY, secondary);
        }
    }

    /// Where the pointer rests, in CPC screen addresses and BASIC coordinates.
    private void RefreshStatus()
    {
        // Outside the picture every status text is blanked together.
        if (!ActiveImage.Contains(hoverX, hoverY))
        {
            InkText = AddressText = BasicText = CursorText = "";
            return;
        }

        var (cx, cy) = CpcCoordinates.ToCpcPixel(Format, hoverX, hoverY);
        CursorText = $"X {cx}   Y {cy}";
        var basic = CpcCoordinates.ToBasicGraphics(Format, hoverX, hoverY);
        // Positions with no BASIC coordinate show nothing.
        BasicText = basic is { } b ? $"PLOT {b.X},{b.Y}" : "";
        AddressText = Format.IsSprites
            ? Loc.Format("Status.Sprite", Format.SpriteIndex(hoverX, hoverY))
            : $"&{Format.AddressOfPixel(hoverX, hoverY):X4}";
        RefreshInkText();
    }

    /// Ink and hardware colour name of the pixel under the pointer.
    private void RefreshInkText()
    {
        if (!ActiveImage.Contains(hoverX, hoverY))
        {
            InkText = "";
            return;
        }

        var ink = ActiveImage[hoverX, hoverY];
        InkText = Loc.Format("Status.Ink", ink, Loc.ColorName(Palette[ink]));
    }

    partial void OnToolChanged(ToolKind oldValue, ToolKind newValue)
    {
        // A gesture in progress belongs to the old tool, so it is dropped before anything else.
        CancelStroke();
        // Turning or scaling needs a brush.
        if (newValue is ToolKind.BrushRotate or ToolKind.BrushScale && brush is null)
        {
            // Setting the old tool runs this handler again, and its CancelStroke finds nothing.
            Tool = oldValue;
            return;
        }

        // Brush zone mode belongs to lighten and darken; any other tool ends it and its zone.
        if (BrushZoneMode && newValue is not (ToolKind.Shade or ToolKind.Darken))
        {
            SetBrushZoneMode(false);
        }

        if (ToolKindInfo.IsBrushGesture(newValue) && !ToolKindInfo.IsBrushGesture(oldValue))
        {
            // Only entering a brush gesture from another kind of tool is remembered, so chained
            // gestures return to the first tool.
            toolBeforeGesture = oldValue;
        }
        RefreshOverlay();
    }

    /// <summary>
    /// A text run on screen is repainted in the new ink.
    /// </summary>
    partial void OnPrimaryInkChanged(byte value) => RenderText();

    partial void OnSecondaryInkChanged(byte value) => RefreshOverlay();

    partial void OnZoomChanged(int value) => OnPropertyChanged(nameof(ZoomText));

    partial void OnIsModifiedChanged(bool value) => OnPropertyChanged(nameof(WindowTitle));

    partial void OnBrushModeChanged(bool value)
    {
        if (value)
        {
            // Brush and tile modes never stay on together.
            TileMode = false;
        }
        RefreshOverlay();
    }

    partial void OnTileModeChanged(bool value)
    {
        // A stroke's plot action was built for the old mode.
        CancelStroke();
        if (!value)
        {
            return;
        }

        BrushMode = false;
        // The grid is shown since it is the tile's cell.
        Grid.IsVisible = true;
    }

    partial void OnFilePathChanged(string? value)
    {
        OnPropertyChanged(nameof(DocumentName));
        OnPropertyChanged(nameof(WindowTitle));
    }

    /// <summary>
    /// Recolour and dither are set into the plot action when the stroke starts, so a change ends
    /// it.
    /// </summary>
    partial void OnRecolorModeChanged(bool value) => CancelStroke();

    partial void OnDitherModeChanged(bool value) => CancelStroke();

    private enum Gesture
    {
        None,
        Paint,
        Cut,
        Lasso,
        Rotate,
        Scale,
        TextZone,
        TextMove,
        TextResize,
        Zone,
    }
}
