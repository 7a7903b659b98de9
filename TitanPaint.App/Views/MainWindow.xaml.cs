/*
 * Main window code-behind that connects a MainViewModel to the canvas, page strip and palette
 * strip, builds the toolbars and menus in code, and runs every file action through a dialog. Each
 * read, write, import and export goes through TryFile. TryFile catches I/O and format errors,
 * reports them, and remembers the folder after a success, so the next dialog opens there. Keyboard
 * shortcuts are handled in one preview handler. The grid settings popup is built on first use and
 * dropped when the theme changes. The constructor must call InitializeComponent before the Build
 * methods, because they fill named XAML panels and menus.
 */
using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using Microsoft.Win32;
using TitanPaint.App.Dialogs;
using TitanPaint.App.Rendering;
using TitanPaint.App.Services;
using TitanPaint.App.ViewModels;
using TitanPaint.Core.Codecs;
using TitanPaint.Core.Hardware;
using TitanPaint.Core.Imaging;
using TitanPaint.Core.Projects;
using static TitanPaint.App.Services.Loc;

namespace TitanPaint.App.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// Dropped files with these extensions go to ImportPicture. Entries are lowercase because
    /// OnDropFiles lowercases the extension before the lookup.
    /// </summary>
    private static readonly string[] PictureExtensions = [".png", ".bmp", ".jpg", ".jpeg", ".gif", ".tif", ".tiff"];

    /// <summary>
    /// Each entry yields a toolbar radio button and a Tools menu entry. Key is display text only,
    /// shown in tooltips and as menu gesture text. The real key handling lives in OnPreviewKeyDown,
    /// so changing a key here does not rebind it.
    /// </summary>
    private static readonly (ToolKind Tool, string Icon, string Key)[] ToolList =
    [
        (ToolKind.Pencil, "Icon.Pencil", "D"), (ToolKind.Spray, "Icon.Spray", "A"), (ToolKind.Freehand, "Icon.Freehand", "C"),
        (ToolKind.Line, "Icon.Line", "L"), (ToolKind.RectangleFilled, "Icon.RectangleFilled", "⇧R"), (ToolKind.Rectangle, "Icon.Rectangle", "R"),
        (ToolKind.EllipseFilled, "Icon.EllipseFilled", "⇧E"), (ToolKind.Ellipse, "Icon.Ellipse", "E"),
        (ToolKind.Fill, "Icon.Fill", "F"), (ToolKind.Pipette, "Icon.Pipette", "I"),
    ];

    /// <summary>
    /// One converter instance shared by every IsChecked binding that lights a button or menu item.
    /// Each binding passes its ConverterParameter as a string, such as tool.ToString(),
    /// page.ToString(), "True" or "False".
    /// </summary>
    private readonly EqualsConverter equals = new();
    private readonly MainViewModel vm;
    /// <summary>
    /// Directory of the last file action that succeeded. Only TryFile sets it, and it is null until
    /// the first success. Every file dialog uses it as its InitialDirectory.
    /// </summary>
    private string? lastFolder;
    /// <summary>
    /// Assigned in BuildTools during construction, before anything can open the grid popup that is
    /// placed against it.
    /// </summary>
    private RadioButton gridButton = null!;
    /// <summary>
    /// Built lazily by OpenGridSettings. ForgetGridPopup clears it on a theme change because its
    /// brushes and styles come from FindResource at build time and would otherwise keep the old
    /// theme.
    /// </summary>
    private Popup? gridPopup;

    public MainWindow(MainViewModel viewModel)
    {
        // Must run first: the Build and Attach calls below use elements declared in XAML.
        InitializeComponent();
        vm = viewModel;
        DataContext = vm;
        Icon = RenderLogo();
        // Shrinks and centres the window to fit the work area before any content is built.
        FitScreen(SystemParameters.WorkArea);
        BuildTools();
        BuildPagesMenu();
        BuildThemeMenu();
        BuildCursorMenu();
        SetUpRecentMenu();

        // All three child controls are attached to the same view model instance, so they share its
        // state.
        Canvas.Attach(vm);
        Pages.Attach(vm);
        PaletteStrip.Attach(vm);
        // Palette strip colour edits use the same picker as the border colour menu command.
        PaletteStrip.EditColorRequested += (_, pen) => EditPenColor(pen);

        // A new TextWindow opens each time text entry starts. Child windows copy this window's
        // ShowActivated setting.
        vm.TextStarted += (_, _) => new TextWindow(this, vm) { ShowActivated = ShowActivated }.Show();
        vm.DitherSettingsRequested += (_, _) => ShowDitherWindow();
        vm.RetouchRequested += (_, kind) => ShowRetouchWindow(kind);
        vm.RetouchBrushSettingsRequested += (_, _) => ShowRetouchBrushWindow();
        vm.PropertyChanged += (_, e) =>
        {
            // Only a theme change matters here. Closing and dropping the popup makes the next
            // OpenGridSettings rebuild it with the new theme's resources.
            if (e.PropertyName == nameof(MainViewModel.Theme)) ForgetGridPopup();
        };
        StateChanged += (_, _) => UpdateMaximizedState();
        PreviewKeyDown += OnPreviewKeyDown;
        PreviewKeyUp += OnPreviewKeyUp;
        // Leaving the window turns panning off. A Space release that happens while another window
        // has focus never reaches OnPreviewKeyUp, so the canvas would otherwise stay in pan mode.
        Deactivated += (_, _) => Canvas.SetPanMode(false);
        Closing += OnClosing;
        // Files dropped anywhere on the window go through OnDragOverFiles and OnDropFiles.
        AllowDrop = true;
        DragOver += OnDragOverFiles;
        Drop += OnDropFiles;
    }

    /// <summary>
    /// Builds the copy-to-brush toolbar button and its left-opening context menu, and also wires
    /// the XAML DuplicateMenu. Both menus are rebuilt by FillCopyMenu each time they open, because
    /// the active page and the blank state of pages change between openings.
    /// </summary>
    private Button BuildCopyButton()
    {
        var button = new Button
        {
            Style = (Style)FindResource("Btn.Tool"),
            Content = FindResource("Icon.Copy"),
            Command = vm.CopyScreenToBrushCommand,
            ToolTip = ToolTipFor("Tool.Copy", "Ctrl+A", "Tool.CopyHint"),
        };
        var menu = new ContextMenu { PlacementTarget = button, Placement = PlacementMode.Left };
        menu.Opened += (_, _) => FillCopyMenu(menu, true);
        button.ContextMenu = menu;
        FillCopyMenu(menu, true);
        DuplicateMenu.SubmenuOpened += (_, e) =>
        {
            // SubmenuOpened is a routed event that can come from nested items. The menu is rebuilt
            // only when DuplicateMenu itself is the source.
            if (e.OriginalSource == DuplicateMenu) FillCopyMenu(DuplicateMenu, false);
        };
        FillCopyMenu(DuplicateMenu, false);
        return button;
    }

    /// <summary>
    /// Rebuilds the menu from scratch. When withCopyToBrush is true (the toolbar context menu), it
    /// starts with the copy-to-brush command and a section title, and the page items are indented
    /// 12 to sit under that title. Then come one item per page, a separator, and an "all pages"
    /// item.
    /// </summary>
    private void FillCopyMenu(ItemsControl menu, bool withCopyToBrush)
    {
        menu.Items.Clear();
        if (withCopyToBrush)
        {
            menu.Items.Add(new MenuItem
            {
                Header = Get("Copy.ToBrush"),
                InputGestureText = "Ctrl+A",
                Icon = FindResource("Icon.Copy"),
                Command = vm.CopyScreenToBrushCommand,
            });
            menu.Items.Add(new Separator());
            menu.Items.Add(new TextBlock { Text = Get("Copy.DuplicateTo"), Style = (Style)FindResource("MenuSectionTitle") });
        }
        for (int page = 0; page < Project.PageCount; page++)
        {
            // The active page is labelled as shown, a blank page as empty, and other pages get no
            // note. Example: a blank page at index 2 becomes "3 · name   (empty text)".
            string note = page == vm.ActivePage ? Get("Copy.Shown") : IsBlank(page) ? Get("Copy.Empty") : "";
            menu.Items.Add(new MenuItem
            {
                Header = $"{page + 1} · {PageName(page, true)}" + (note.Length > 0 ? "   (" + note + ")" : ""),
                Command = vm.DuplicatePageCommand,
                CommandParameter = page,
                IsEnabled = page != vm.ActivePage,
                Margin = withCopyToBrush ? new Thickness(12, 0, 0, 0) : new Thickness(0),
            });
        }
        menu.Items.Add(new Separator());
        var all = new MenuItem
        {
            Header = Get("Copy.AllPages"),
            Margin = withCopyToBrush ? new Thickness(12, 0, 0, 0) : new Thickness(0),
        };
        all.Click += (_, _) => DuplicateToAllPages();
        menu.Items.Add(all);
    }

    /// <summary>
    /// Lists every other page that holds a drawing and would be overwritten. It asks for
    /// confirmation only when that list is non-empty, so duplicating into pages that are all blank
    /// needs no prompt. A refusal returns before anything changes.
    /// </summary>
    private void DuplicateToAllPages()
    {
        var overwritten = Enumerable.Range(0, Project.PageCount)
            .Where(page => page != vm.ActivePage && !IsBlank(page))
            .Select(page => $"{page + 1} · {PageName(page, true)}")
            .ToList();
        if (overwritten.Count > 0
            && !MessageDialog.Confirm(this, Format("Copy.AllPagesConfirm", string.Join(", ", overwritten)), Get("Copy.AllPagesButton")))
            return;
        vm.DuplicatePageToAll();
    }

    /// <summary>
    /// A page counts as blank when every byte of its pixel buffer equals the first byte, so a page
    /// filled evenly with any value is blank, not only an all-zero one. It reads pixels[0] and so
    /// expects a non-empty buffer. The disc and cartridge dialogs also receive this method as a
    /// callback.
    /// </summary>
    private bool IsBlank(int page)
    {
        ReadOnlySpan<byte> pixels = vm.Project.Pages[page].Image.Pixels;
        byte first = pixels[0];
        foreach (byte value in pixels)
            if (value != first) return false;
        return true;
    }

    private void OnOpen(object sender, RoutedEventArgs e)
    {
        // Unsaved-change confirmation comes before the dialog, so declining leaves the project
        // untouched.
        if (!ConfirmDiscard()) return;
        var dialog = new OpenFileDialog { Filter = Get("File.FilterTtp"), InitialDirectory = lastFolder };
        if (dialog.ShowDialog(this) == true) OpenProject(dialog.FileName);
    }

    private void OpenProject(string path)
    {
        // Reading, parsing and LoadProject all run inside TryFile. A bad file throws before
        // LoadProject is called, so the current project stays. On success the zoom is reset to
        // suit the new project.
        if (!TryFile(path, true, () => vm.LoadProject(TtpFile.Read(File.ReadAllBytes(path)), path))) return;
        Canvas.ResetZoom();
    }

    private void OnSave(object sender, RoutedEventArgs e) => Save(false);
    private void OnSaveAs(object sender, RoutedEventArgs e) => Save(true);

    /// <summary>
    /// Returns false when the dialog is cancelled or the write fails. The dialog appears for Save
    /// As and for a project that has never been saved. It suggests the current file's base name, or
    /// the untitled text when there is none.
    /// </summary>
    private bool Save(bool saveAs)
    {
        string? path = vm.FilePath;
        if (saveAs || path == null)
        {
            var dialog = new SaveFileDialog
            {
                Filter = Get("File.FilterTtp"),
                DefaultExt = ".ttp",
                FileName = path == null ? Get("File.Untitled") : Path.GetFileNameWithoutExtension(path),
                InitialDirectory = lastFolder,
            };
            if (dialog.ShowDialog(this) != true) return false;
            path = dialog.FileName;
        }
        string target = path;
        return TryFile(target, false, () =>
        {
            // The file is written before MarkSaved, so a failed write leaves the project flagged
            // modified with its old path.
            File.WriteAllBytes(target, TtpFile.Write(vm.Project));
            vm.MarkSaved(target);
        });
    }

    /// <summary>
    /// True when there is nothing unsaved, or when the user agrees to continue and lose the
    /// changes.
    /// </summary>
    private bool ConfirmDiscard()
        => !vm.IsModified || MessageDialog.Confirm(this, Get("Confirm.Discard"), Get("Common.Continue"));

    private void OnImportPicture(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog { Filter = Get("File.FilterImages"), InitialDirectory = lastFolder };
        if (dialog.ShowDialog(this) == true) ImportPicture(dialog.FileName);
    }

    /// <summary>
    /// The picture local is filled by the lambda passed to TryFile. On a load failure the method
    /// returns before any dialog. ImportDialog converts the picture for the current format and
    /// palette. The page changes only when the dialog is accepted and returns both an image and a
    /// palette.
    /// </summary>
    private void ImportPicture(string path)
    {
        (int[] Pixels, int Width, int Height) picture = default;
        if (!TryFile(path, true, () => picture = ImageFiles.Load(path))) return;
        var dialog = new ImportDialog(this, path, picture.Pixels, picture.Width, picture.Height, vm.Format, vm.Palette,
            PageName(vm.ActivePage, true));
        if (dialog.ShowDialog() == true && dialog.Result is { } image && dialog.ResultPalette is { } palette)
            vm.ImportIntoActivePage(image, palette);
    }

    private void OnImportScr(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog { Filter = Get("File.FilterScrOpen"), InitialDirectory = lastFolder };
        if (dialog.ShowDialog(this) == true) ImportScr(dialog.FileName);
    }

    private void ImportScr(string path)
    {
        // Sprite projects refuse screen imports with a message, before the file is read.
        if (RefuseForSprites()) return;
        TryFile(path, true, () =>
        {
            byte[] data = File.ReadAllBytes(path);
            // When an AMSDOS header parses, its size is excluded, so only the screen data is
            // compared. Example: with a MemorySize of 16384, a 15000-byte file without a header
            // throws, and the message gives 16 (integer division by 1024) and 15000. TryFile shows
            // that message.
            int size = AmsdosHeader.TryParse(data) == null ? data.Length : data.Length - AmsdosHeader.Size;
            if (size < vm.Format.MemorySize)
                throw new InvalidDataException(Format("File.ScrTooSmall", vm.Format.MemorySize / 1024, size));
            var image = ScrFile.Read(data, vm.Format);
            // The import works on a copy, so the live palette changes only through
            // ImportIntoActivePage.
            var palette = vm.Palette.Clone();
            string palettePath = Path.ChangeExtension(path, ".pal");
            // In classic projects, a .pal file beside the screen with the same base name supplies
            // pens 0 through BorderPen. The other palette entries keep the cloned values.
            if (vm.IsClassic && File.Exists(palettePath))
            {
                var loaded = OcpPalette.Read(File.ReadAllBytes(palettePath)).Palette;
                for (int pen = 0; pen <= Palette.BorderPen; pen++) palette[pen] = loaded[pen];
            }
            vm.ImportIntoActivePage(image, palette);
        });
    }

    private void OnExportPngNative(object sender, RoutedEventArgs e) => ExportPng(false);
    private void OnExportPngReal(object sender, RoutedEventArgs e) => ExportPng(true);

    private void ExportPng(bool realAspect)
    {
        // Real aspect scales by the factors RealAspectScale gives for the mode. Native keeps 1:1,
        // and its suggested file name gets a "-native" suffix.
        var (sx, sy) = realAspect ? ImageRenderer.RealAspectScale(vm.Format.Mode) : (1, 1);
        string? path = AskSavePath("File.FilterPng", ".png", realAspect ? "" : "-native");
        if (path == null) return;
        TryFile(path, false, () =>
        {
            // Renders the active page with the current palette and a default DisplayProfile.
            var (width, height, pixels) = ImageRenderer.RenderScaled(vm.ActiveImage, vm.Palette, default(DisplayProfile), sx, sy);
            ImageFiles.SavePng(path, pixels, width, height);
        });
    }

    private void OnExportScr(object sender, RoutedEventArgs e)
    {
        if (RefuseForSprites()) return;
        var dialog = new SaveFileDialog
        {
            Filter = Get(vm.IsClassic ? "File.FilterScrSave" : "File.FilterScrSavePlus"),
            DefaultExt = ".SCR",
            FileName = ScreenFileName(".SCR"),
            InitialDirectory = lastFolder,
        };
        if (dialog.ShowDialog(this) != true) return;
        string path = dialog.FileName;
        // FilterIndex is 1-based. Plus filters are shifted by one so both filter lists share the
        // numbering. Choice 1 (classic only) also writes a palette file, and choice 3 passes false
        // as ScrFile.Write's third argument. Example: FilterIndex 2 in a Plus project gives choice
        // 3.
        int choice = vm.IsClassic ? dialog.FilterIndex : dialog.FilterIndex + 1;
        string cpcName = Path.GetFileNameWithoutExtension(path);
        TryFile(path, false, () =>
        {
            File.WriteAllBytes(path, ScrFile.Write(vm.ActiveImage, vm.Format, choice != 3, cpcName));
            if (choice == 1)
                File.WriteAllBytes(Path.ChangeExtension(path, Path.GetExtension(path) == ".SCR" ? ".PAL" : ".pal"),
                    OcpPalette.Write(vm.Palette, vm.Format.Mode, true, cpcName));
        });
    }

    private void OnExportScp(object sender, RoutedEventArgs e)
    {
        // Unsupported returns a resource key explaining why this project cannot be saved as SCP,
        // or null when it can.
        string? unsupported = ScpFile.Unsupported(vm.Project);
        if (unsupported != null)
        {
            MessageDialog.ShowInfo(this, Get("Scp.Title"), Get(unsupported), null, null);
            return;
        }
        var dialog = new SaveFileDialog
        {
            Filter = Get("File.FilterScp"),
            DefaultExt = ".SCP",
            FileName = ScreenFileName(".SCP"),
            InitialDirectory = lastFolder,
        };
        if (dialog.ShowDialog(this) != true) return;
        string path = dialog.FileName;
        string cpcName = DiscExport.CpcName(Path.GetFileNameWithoutExtension(path));
        ScpResult? result = null;
        // The result is captured from the lambda. The summary appears only when TryFile succeeded
        // and a result was produced.
        if (TryFile(path, false, () =>
            {
                result = ScpFile.Write(vm.ActiveImage, vm.Format, vm.Palette, cpcName);
                File.WriteAllBytes(path, result.File);
            }) && result != null)
        {
            MessageDialog.ShowInfo(this, Get("Scp.Title"),
                Format(vm.IsClassic ? "Scp.Done" : "Scp.DonePlus", Path.GetFileName(path), result.File.Length - AmsdosHeader.Size,
                    result.Address.ToString("X4"), result.BasicLine(cpcName)),
                result.BasicLine(cpcName), Get("Scp.CopyLine"));
        }
    }

    private void OnExportDsk(object sender, RoutedEventArgs e)
    {
        if (RefuseForSprites()) return;
        // Unsaved projects suggest "TITAN" as the disc name.
        string name = vm.FilePath == null ? "TITAN" : Path.GetFileNameWithoutExtension(vm.FilePath);
        // The disc dialog receives IsBlank and a per-page ScpSize callback, and it returns the
        // options used for both the file name and DiscExport.Write.
        var disc = new DiscDialog(this, name, vm.Format, vm.ActivePage, IsBlank,
            page => DiscExport.ScpSize(vm.Project, page), vm.Project.Machine);
        if (disc.ShowDialog() != true) return;
        var choice = disc.Options;
        var dialog = new SaveFileDialog
        {
            Filter = Get("Disc.Filter"),
            DefaultExt = ".dsk",
            FileName = choice.Name,
            InitialDirectory = lastFolder,
        };
        if (dialog.ShowDialog(this) != true) return;
        string path = dialog.FileName;
        DiscResult? result = null;
        if (!TryFile(path, false, () =>
            {
                result = DiscExport.Write(vm.Project, choice);
                File.WriteAllBytes(path, result.Dsk);
            }) || result == null)
            return;
        // One message for a single page. For several pages the wording differs between classic and
        // Plus projects, and it is appended after the run command text.
        string show = Get(choice.Pages.Count <= 1 ? "Disc.DoneSingle" : vm.IsClassic ? "Disc.DoneShow" : "Disc.DoneShowPlus");
        MessageDialog.ShowInfo(this, Get("Disc.Title"),
            Format(vm.IsClassic ? "Disc.Done" : "Disc.DonePlus", Path.GetFileName(path), result.RunCommand) + "  " + show, null, null);
    }

    private void OnExportCpr(object sender, RoutedEventArgs e)
    {
        // Same pattern as SCP: a non-null resource key explains why cartridge export is not
        // possible, and nothing further happens.
        string? unsupported = CartridgeExport.Unsupported(vm.Project);
        if (unsupported != null)
        {
            MessageDialog.ShowInfo(this, Get("Cartridge.Title"), Get(unsupported), null, null);
            return;
        }
        var cartridge = new CartridgeDialog(this, vm.Format, vm.ActivePage, IsBlank);
        if (cartridge.ShowDialog() != true) return;
        var pages = cartridge.Pages;
        var dialog = new SaveFileDialog
        {
            Filter = Get("Cartridge.Filter"),
            DefaultExt = ".cpr",
            FileName = vm.FilePath == null ? "TITAN" : Path.GetFileNameWithoutExtension(vm.FilePath),
            InitialDirectory = lastFolder,
        };
        if (dialog.ShowDialog(this) != true) return;
        string path = dialog.FileName;
        CartridgeResult? result = null;
        // Like the disc export, it stops silently when the dialog is cancelled and after TryFile
        // has already reported an error.
        if (!TryFile(path, false, () =>
            {
                result = CartridgeExport.Write(vm.Project, pages);
                File.WriteAllBytes(path, result.Cpr);
            }) || result == null)
            return;
        MessageDialog.ShowInfo(this, Get("Cartridge.Title"),
            Format("Cartridge.Done", Path.GetFileName(path), result.Banks * 16) + "  "
            + Get(pages.Count > 1 ? "Cartridge.DoneShow" : "Cartridge.DoneSingle"), null, null);
    }

    private void OnExportSprites(object sender, RoutedEventArgs e)
    {
        // The menu command does nothing outside sprite projects. A project with no sprites on the
        // active page gets an explanatory message instead of an empty file.
        if (!vm.IsSprites) return;
        if (SpriteFile.Count(vm.ActiveImage, vm.Format) == 0)
        {
            MessageDialog.ShowInfo(this, Get("Sprites.Title"), Get("Sprites.Empty"), null, null);
            return;
        }
        var dialog = new SaveFileDialog
        {
            Filter = Get("Sprites.Filter"),
            DefaultExt = ".SPR",
            FileName = ScreenFileName(".SPR"),
            InitialDirectory = lastFolder,
        };
        if (dialog.ShowDialog(this) != true) return;
        string path = dialog.FileName;
        // The palette file name follows the case of the sprite extension: exactly ".SPR" gives
        // ".SPL", and anything else gives ".spl".
        string palettePath = Path.ChangeExtension(path, Path.GetExtension(path) == ".SPR" ? ".SPL" : ".spl");
        SpriteExportResult? result = null;
        // Both files are written inside one TryFile, so any error is reported against the sprite
        // file's name.
        if (!TryFile(path, false, () =>
            {
                result = SpriteFile.Write(vm.ActiveImage, vm.Format, vm.Palette, dialog.FilterIndex == 1,
                    Path.GetFileNameWithoutExtension(path));
                File.WriteAllBytes(path, result.Sprites);
                File.WriteAllBytes(palettePath, result.Palette);
            }) || result == null)
            return;
        MessageDialog.ShowInfo(this, Get("Sprites.Title"),
            Format("Sprites.Done", result.Count, result.Count * SpriteFile.BytesPerSprite, Path.GetFileName(path), Path.GetFileName(palettePath)), null, null);
    }

    /// <summary>
    /// Returns true after telling the user that sprite projects support only screen formats.
    /// Callers return at once.
    /// </summary>
    private bool RefuseForSprites()
    {
        if (!vm.IsSprites) return false;
        MessageDialog.ShowInfo(this, Get("Sprites.Title"), Get("Sprites.ScreensOnly"), null, null);
        return true;
    }

    private void OnExportPal(object sender, RoutedEventArgs e)
    {
        // Palette files are written only for classic projects.
        if (!vm.IsClassic) return;
        string? path = AskSavePath("File.FilterPal", ".PAL", "");
        if (path == null) return;
        TryFile(path, false, () =>
            File.WriteAllBytes(path, OcpPalette.Write(vm.Palette, vm.Format.Mode, true, Path.GetFileNameWithoutExtension(path))));
    }

    /// <summary>
    /// Returns the chosen path, or null when the dialog is cancelled. The suggested name comes from
    /// ScreenFileName.
    /// </summary>
    private string? AskSavePath(string filterKey, string extension, string suffix)
    {
        var dialog = new SaveFileDialog
        {
            Filter = Get(filterKey),
            DefaultExt = extension,
            FileName = ScreenFileName(extension, suffix),
            InitialDirectory = lastFolder,
        };
        return dialog.ShowDialog(this) == true ? dialog.FileName : null;
    }

    /// <summary>
    /// Builds base name + 1-based active page number + suffix + extension. Example: an unsaved
    /// project on page index 2 exporting native PNG suggests "SCREEN3-native.png".
    /// </summary>
    private string ScreenFileName(string extension, string suffix = "")
        => ScreenBaseName() + (vm.ActivePage + 1) + suffix + extension;

    private string ScreenBaseName()
    {
        string name = AmsdosHeader.NormaliseName(vm.FilePath == null ? "" : Path.GetFileNameWithoutExtension(vm.FilePath), 7);
        // Falls back to "SCREEN" whenever the normalised name comes out empty.
        return name.Length != 0 ? name : "SCREEN";
    }

    private void OnDropFiles(object sender, DragEventArgs e)
    {
        // Only the first dropped file is handled. A drop without file data is ignored.
        if (e.Data.GetData(DataFormats.FileDrop) is not string[] { Length: > 0 } files) return;
        string path = files[0];
        string extension = Path.GetExtension(path).ToLowerInvariant();
        // Brings the window forward, since confirmation and import dialogs may follow.
        Activate();
        if (extension == ".ttp")
        {
            // Only a project replaces the whole document, so only this branch asks about unsaved
            // changes. SCR and picture drops import into the active page. Unknown extensions are
            // ignored.
            if (ConfirmDiscard()) OpenProject(path);
        }
        else if (extension == ".scr")
            ImportScr(path);
        else if (PictureExtensions.Contains(extension))
            ImportPicture(path);
    }

    private static void OnDragOverFiles(object sender, DragEventArgs e)
    {
        // Any file drag shows the copy effect whatever its extension. Marking it handled keeps
        // that effect from being overridden.
        e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None;
        e.Handled = true;
    }

    /// <summary>
    /// Runs a file action and returns true on success, recording the folder of path for later
    /// dialogs. Listed I/O, access and format exceptions become an error message that uses the read
    /// or write wording, and the method returns false so callers skip their follow-up steps. Any
    /// other exception propagates.
    /// </summary>
    private bool TryFile(string path, bool read, Action action)
    {
        try
        {
            action();
            lastFolder = Path.GetDirectoryName(path);
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException
                                       or NotSupportedException or ArgumentException or FileFormatException)
        {
            MessageDialog.ShowError(this, Format(read ? "File.ReadError" : "File.WriteError", Path.GetFileName(path), ex.Message),
                Get("File.ErrorTitle"));
            return false;
        }
    }

    private void SetUpRecentMenu()
    {
        RecentMenu.SubmenuOpened += (_, e) =>
        {
            // Rebuilt on every opening so the list reflects files that have been added or deleted.
            // Events bubbling from the recent items themselves are ignored.
            if (e.OriginalSource == RecentMenu) FillRecentMenu();
        };
        FillRecentMenu();
    }

    private void FillRecentMenu()
    {
        RecentMenu.Items.Clear();
        int count = 0;
        // Paths that no longer exist are skipped. The leading underscore turns the running number
        // into the menu access key, for example "_1  castle.ttp".
        foreach (string path in vm.RecentFiles.Where(File.Exists))
        {
            var item = new MenuItem { Header = $"_{++count}  {Path.GetFileName(path)}", ToolTip = path };
            item.Click += (_, _) =>
            {
                if (ConfirmDiscard()) OpenProject(path);
            };
            RecentMenu.Items.Add(item);
        }
        // A disabled placeholder shows when no recent file still exists.
        if (count == 0)
            RecentMenu.Items.Add(new MenuItem { Header = Get("Menu.File.NoRecent"), IsEnabled = false });
    }

    private void OnExportAllPng(object sender, RoutedEventArgs e)
    {
        // Only pages with a drawing are exported. When none remain, the user is told and no dialog
        // opens.
        var pages = Enumerable.Range(0, Project.PageCount).Where(page => !IsBlank(page)).ToList();
        if (pages.Count == 0)
        {
            MessageDialog.ShowInfo(this, Get("File.ErrorTitle"), Get("File.NothingDrawn"), null, null);
            return;
        }
        var dialog = new SaveFileDialog
        {
            Filter = Get("File.FilterPngAll"),
            DefaultExt = ".png",
            FilterIndex = 1,
            FileName = ScreenBaseName(),
            InitialDirectory = lastFolder,
        };
        if (dialog.ShowDialog(this) != true) return;
        // Filter 1, which is preselected, gives real-aspect scaling. Any other filter gives 1:1.
        var (sx, sy) = dialog.FilterIndex == 1 ? ImageRenderer.RealAspectScale(vm.Format.Mode) : (1, 1);
        string folder = Path.GetDirectoryName(dialog.FileName) ?? "";
        string baseName = Path.GetFileNameWithoutExtension(dialog.FileName);
        var written = new List<string>();
        foreach (int page in pages)
        {
            // The chosen name only supplies the folder and base name. Each page becomes base +
            // 1-based page number + ".png". Example: base "SCREEN" with pages 0 and 3 drawn gives
            // SCREEN1.png and SCREEN4.png.
            string path = Path.Combine(folder, $"{baseName}{page + 1}.png");
            if (!TryFile(path, false, () =>
                {
                    var (width, height, pixels) = ImageRenderer.RenderScaled(vm.Project.Pages[page].Image, vm.Palette,
                        default(DisplayProfile), sx, sy);
                    ImageFiles.SavePng(path, pixels, width, height);
                }))
                return;
            written.Add(Path.GetFileName(path));
        }
        // The menu caption minus its trailing ellipsis serves as the summary title.
        MessageDialog.ShowInfo(this, Get("Menu.File.ExportAllPng").TrimEnd('…'),
            Format("File.AllPngDone", written.Count, string.Join(", ", written)), null, null);
    }

    private void OnLoadPal(object sender, RoutedEventArgs e)
    {
        // Palette loading is offered only for classic projects. A file that fails to parse leaves
        // the palette unchanged.
        if (!vm.IsClassic) return;
        var dialog = new OpenFileDialog { Filter = Get("File.FilterPal"), InitialDirectory = lastFolder };
        if (dialog.ShowDialog(this) != true) return;
        string path = dialog.FileName;
        TryFile(path, true, () => vm.ReplacePalette(OcpPalette.Read(File.ReadAllBytes(path)).Palette));
    }

    /// <summary>
    /// Null until the popup is first built, and again after a theme change drops it.
    /// </summary>
    public FrameworkElement? GridSettingsPanel => gridPopup?.Child as FrameworkElement;

    private void OnGridSettings(object sender, RoutedEventArgs e) => OpenGridSettings();

    /// <summary>
    /// Builds the popup on first use, anchors it to the grid toolbar button, and turns the grid on
    /// so that setting changes are visible straight away.
    /// </summary>
    public void OpenGridSettings()
    {
        gridPopup ??= BuildGridPopup();
        gridPopup.PlacementTarget = gridButton;
        gridPopup.IsOpen = true;
        vm.Grid.IsVisible = true;
    }

    private void ForgetGridPopup()
    {
        // The popup is closed before it is released, so a stale one is not left showing.
        if (gridPopup != null) gridPopup.IsOpen = false;
        gridPopup = null;
    }

    /// <summary>
    /// Every control binds to or writes vm.Grid directly, so changes apply live and there is no
    /// apply step. Sliders allow cell sizes from 1 to 64 and offsets from 0 to 63.
    /// </summary>
    private Popup BuildGridPopup()
    {
        var grid = vm.Grid;
        var panel = new StackPanel { Width = 270 };
        panel.Children.Add(new TextBlock
        {
            Text = Get("Grid.Title"),
            Style = (Style)FindResource("Text.Section"),
            Margin = new Thickness(0, 0, 0, 2),
        });
        panel.Children.Add(new TextBlock
        {
            Text = Get("Grid.Unit"),
            FontSize = 11.5,
            Foreground = (Brush)FindResource("Brush.TextMuted"),
            Margin = new Thickness(0, 0, 0, 10),
        });
        panel.Children.Add(SliderRow("Grid.Width", "CellWidth", 1, 64));
        panel.Children.Add(SliderRow("Grid.Height", "CellHeight", 1, 64));
        panel.Children.Add(SliderRow("Grid.OffsetX", "OffsetX", 0, 63));
        panel.Children.Add(SliderRow("Grid.OffsetY", "OffsetY", 0, 63));
        panel.Children.Add(Caption("Grid.Presets"));

        var presets = new WrapPanel { Margin = new Thickness(0, 0, 0, 8) };
        // Preset sizes are computed when clicked, not when the popup is built, so they follow the
        // current screen mode. Example: if PixelsPerByte returns 4, Byte gives 4 × 1 and Char
        // gives 8 × ScanlinesPerRow.
        AddPreset(Get("Grid.Byte"), () => (ScreenModeInfo.PixelsPerByte(vm.Format.Mode), 1));
        AddPreset(Get("Grid.Char"), () => (ScreenModeInfo.PixelsPerByte(vm.Format.Mode) * 2, ScreenFormat.ScanlinesPerRow));
        AddPreset("8 × 8", () => (8, 8));
        AddPreset("16 × 16", () => (16, 16));
        AddPreset("32 × 32", () => (32, 32));
        panel.Children.Add(presets);

        panel.Children.Add(Caption("Grid.Colour"));
        var colours = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 8) };
        for (int index = 0; index < GridOptions.Colours.Length; index++)
        {
            // A per-iteration copy, because the Checked handler runs later and must see this
            // chip's index.
            int colour = index;
            var chip = new RadioButton
            {
                Style = (Style)FindResource("Chip"),
                GroupName = "GridColour",
                Content = new Border
                {
                    Width = 16,
                    Height = 16,
                    CornerRadius = new CornerRadius(3),
                    BorderBrush = Brushes.Gray,
                    BorderThickness = new Thickness(1),
                    Background = (Brush)new BrushConverter().ConvertFrom(GridOptions.Colours[index])!,
                },
                IsChecked = grid.ColourIndex == index,
            };
            chip.Checked += (_, _) => grid.ColourIndex = colour;
            colours.Children.Add(chip);
        }
        panel.Children.Add(colours);

        // Opacity runs from 0.1 to 1 and snaps to 0.05 steps, so the grid can never become fully
        // invisible this way.
        var opacity = new Slider
        {
            Style = (Style)FindResource("LevelSlider"),
            Minimum = 0.1,
            Maximum = 1,
            TickFrequency = 0.05,
            IsSnapToTickEnabled = true,
        };
        opacity.SetBinding(RangeBase.ValueProperty, new Binding("Opacity") { Source = grid });
        panel.Children.Add(Caption("Grid.Opacity"));
        panel.Children.Add(opacity);

        // StaysOpen is false, so a click elsewhere closes the popup. It is reopened by the grid
        // button's right click or by OpenGridSettings.
        return new Popup
        {
            StaysOpen = false,
            AllowsTransparency = true,
            Placement = PlacementMode.Left,
            HorizontalOffset = -8,
            PopupAnimation = PopupAnimation.Fade,
            Child = new Border
            {
                Background = (Brush)FindResource("Brush.Panel"),
                BorderBrush = (Brush)FindResource("Brush.LineStrong"),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(16, 12, 16, 14),
                Margin = new Thickness(12),
                Effect = (Effect)FindResource("Shadow.Popup"),
                Child = panel,
            },
        };

        // A local helper that captures grid and presets from the enclosing method. Each click
        // applies a fresh size through SetCell.
        void AddPreset(string text, Func<(int Width, int Height)> size)
        {
            var button = new Button
            {
                Content = text,
                Padding = new Thickness(9, 3, 9, 4),
                Margin = new Thickness(0, 0, 6, 6),
                MinWidth = 0,
            };
            button.Click += (_, _) =>
            {
                var (width, height) = size();
                grid.SetCell(width, height);
            };
            presets.Children.Add(button);
        }

        // Creates a label, slider and value row in columns of 78, star and 30. RangeBase.Value
        // binds two-way by default, so dragging writes to the grid, while the text column only
        // mirrors the property.
        FrameworkElement SliderRow(string key, string property, int min, int max)
        {
            var row = new Grid { Margin = new Thickness(0, 0, 0, 6) };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(78) });
            row.ColumnDefinitions.Add(new ColumnDefinition());
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(30) });
            row.Children.Add(new TextBlock { Text = Get(key), VerticalAlignment = VerticalAlignment.Center, FontSize = 12.5 });
            var slider = new Slider { Style = (Style)FindResource("LevelSlider"), Minimum = min, Maximum = max };
            slider.SetBinding(RangeBase.ValueProperty, new Binding(property) { Source = grid });
            Grid.SetColumn(slider, 1);
            row.Children.Add(slider);
            var value = new TextBlock
            {
                Style = (Style)FindResource("Text.Mono"),
                VerticalAlignment = VerticalAlignment.Center,
                TextAlignment = TextAlignment.Right,
            };
            value.SetBinding(TextBlock.TextProperty, new Binding(property) { Source = grid });
            Grid.SetColumn(value, 2);
            row.Children.Add(value);
            return row;
        }

        TextBlock Caption(string key) => new()
        {
            Text = Get(key),
            FontSize = 12,
            Foreground = (Brush)FindResource("Brush.TextMuted"),
            Margin = new Thickness(0, 4, 0, 4),
        };
    }

    private void ShowRetouchWindow(RetouchKind kind)
    {
        // Only one retouch window may be open. ToList copies the list first, because closing a
        // window changes OwnedWindows during the loop.
        foreach (var open in OwnedWindows.OfType<RetouchWindow>().ToList()) open.Close();
        new RetouchWindow(this, vm, kind) { ShowActivated = ShowActivated }.Show();
    }

    /// <summary>
    /// An open brush window for the current tool is brought forward. Windows for other tools are
    /// closed and replaced by a new one.
    /// </summary>
    private void ShowRetouchBrushWindow()
    {
        foreach (var open in OwnedWindows.OfType<RetouchBrushWindow>().ToList())
        {
            if (open.Tool == vm.Tool)
            {
                open.Activate();
                return;
            }
            open.Close();
        }
        new RetouchBrushWindow(this, vm) { ShowActivated = ShowActivated }.Show();
    }

    private void ShowDitherWindow()
    {
        // Single instance: an open dither window is activated instead of opening a second one.
        var open = OwnedWindows.OfType<DitherWindow>().FirstOrDefault();
        if (open != null) { open.Activate(); return; }
        new DitherWindow(this, vm) { ShowActivated = ShowActivated }.Show();
    }

    /// <summary>
    /// Fills the XAML panels and menus. Tool buttons also go into the Tools menu, the recolour and
    /// dither toggles are handed to the palette strip, and the grid button is kept in gridButton
    /// for popup placement.
    /// </summary>
    private void BuildTools()
    {
        // The two mode buttons light according to BrushMode: pixel when it is "False", brush when
        // it is "True".
        var pixel = ModeButton("Icon.Pixel", "Tool.Pixel", "P", "Tool.Hint", vm.PixelModeCommand, "False");
        var brush = ModeButton("Icon.Brush", "Tool.Brush", "", "Tool.BrushHint", vm.ToggleBrushModeCommand, "True");
        ModeButtons.Children.Add(pixel);
        ModeButtons.Children.Add(brush);
        foreach (var (tool, icon, key) in ToolList)
        {
            ToolButtons.Children.Add(ToolRadio(tool, icon, key, "Tool.Hint"));
            ToolsMenu.Items.Add(MenuEntry("Tool." + tool, icon, key, vm.SelectToolCommand, tool));
        }
        var rotate = ToolRadio(ToolKind.BrushRotate, "Icon.Rotate", "T", "Tool.BrushRotateHint");
        // Rotate and scale need a brush, so they are enabled only while HasBrush is true.
        rotate.SetBinding(IsEnabledProperty, new Binding(nameof(MainViewModel.HasBrush)));
        var scale = ToolRadio(ToolKind.BrushScale, "Icon.BrushScale", "Z", "Tool.BrushScaleHint");
        scale.SetBinding(IsEnabledProperty, new Binding(nameof(MainViewModel.HasBrush)));
        BrushButtons.Children.Add(ToolRadio(ToolKind.BrushCut, "Icon.BrushCut", "B", "Tool.BrushCutHint"));
        BrushButtons.Children.Add(ToolRadio(ToolKind.BrushLasso, "Icon.Lasso", "⇧B", "Tool.BrushLassoHint"));
        BrushButtons.Children.Add(rotate);
        BrushButtons.Children.Add(scale);
        BrushButtons.Children.Add(BuildCopyButton());
        BrushButtons.Children.Add(new Border());
        BrushButtons.Children.Add(ActionButton("Icon.FlipV", "Tool.FlipV", "V", "Tool.NoBrush", vm.FlipBrushVerticalCommand));
        BrushButtons.Children.Add(ActionButton("Icon.FlipH", "Tool.FlipH", "H", "Tool.NoBrush", vm.FlipBrushHorizontalCommand));
        // The left click flips Grid.IsVisible, and the button's lit state follows that property
        // through its binding.
        gridButton = ToggleTool("Icon.Grid", "Tool.Grid", "G", "Tool.GridHint", "Grid.IsVisible",
            () => vm.Grid.IsVisible = !vm.Grid.IsVisible);
        // The right button opens the grid settings; the left one just toggles the grid.
        gridButton.MouseRightButtonUp += (_, e) =>
        {
            OpenGridSettings();
            e.Handled = true;
        };
        ViewButtons.Children.Add(gridButton);
        ViewButtons.Children.Add(ToggleTool("Icon.Animation", "Tool.Animation", "M", "Tool.AnimationHint", "Animation.IsActive",
            () => vm.Animation.IsActive = !vm.Animation.IsActive));
        ViewButtons.Children.Add(ToggleTool("Icon.Tile", "Tool.Tile", "⇧M", "Tool.TileHint", nameof(MainViewModel.TileMode),
            () => vm.TileMode = !vm.TileMode));
        ViewButtons.Children.Add(ToolRadio(ToolKind.Text, "Icon.Text", "⇧T", "Tool.TextHint"));
        ClearScreenButton.ToolTip = ToolTipFor("Tool.ClearScreen", "K", "Tool.ClearScreenHint");
        ToolsMenu.Items.Add(new Separator());
        ToolsMenu.Items.Add(MenuEntry("Tool.Pixel", "Icon.Pixel", "P", vm.PixelModeCommand, null));
        ToolsMenu.Items.Add(MenuEntry("Tool.Brush", "Icon.Brush", "", vm.ToggleBrushModeCommand, null));
        ToolsMenu.Items.Add(MenuEntry("Tool.BrushCut", "Icon.BrushCut", "B", vm.SelectToolCommand, ToolKind.BrushCut));
        ToolsMenu.Items.Add(MenuEntry("Tool.BrushLasso", "Icon.Lasso", "⇧B", vm.SelectToolCommand, ToolKind.BrushLasso));
        ToolsMenu.Items.Add(MenuEntry("Tool.FlipH", "Icon.FlipH", "H", vm.FlipBrushHorizontalCommand, null));
        ToolsMenu.Items.Add(MenuEntry("Tool.FlipV", "Icon.FlipV", "V", vm.FlipBrushVerticalCommand, null));
        ToolsMenu.Items.Add(new Separator());
        ToolsMenu.Items.Add(MenuEntry("Tool.Tile", "Icon.Tile", "⇧M", vm.ToggleTileModeCommand, null));
        ToolsMenu.Items.Add(MenuEntry("Tool.Text", "Icon.Text", "⇧T", vm.SelectToolCommand, ToolKind.Text));
        ToolsMenu.Items.Add(new Separator());
        ToolsMenu.Items.Add(MenuEntry("Tool.Recolor", "Icon.Recolor", "⇧D", vm.ToggleRecolorModeCommand, null));
        ToolsMenu.Items.Add(MenuEntry("Tool.Dither", "Icon.Dither", "⇧P", vm.ToggleDitherModeCommand, null));
        ToolsMenu.Items.Add(MenuEntry("Tool.DitherSettings", "Icon.Dither", "", vm.ShowDitherSettingsCommand, null));

        AdvancedMenu.Items.Add(MenuEntry("Retouch.Outline", "Icon.Outline", "", vm.ShowRetouchCommand, RetouchKind.Outline));
        AdvancedMenu.Items.Add(MenuEntry("Retouch.PixelPerfect", "Icon.PixelPerfect", "", vm.ShowRetouchCommand, RetouchKind.PixelPerfect));
        AdvancedMenu.Items.Add(MenuEntry("Retouch.CleanUp", "Icon.CleanUp", "", vm.ShowRetouchCommand, RetouchKind.CleanUp));
        AdvancedMenu.Items.Add(new Separator());
        AdvancedMenu.Items.Add(MenuEntry("Retouch.Sponge", "Icon.Sponge", "", vm.ChooseRetouchBrushCommand, ToolKind.Sponge));
        AdvancedMenu.Items.Add(MenuEntry("Retouch.Shade", "Icon.Shade", "", vm.ChooseRetouchBrushCommand, ToolKind.Shade));
        AdvancedMenu.Items.Add(MenuEntry("Retouch.Darken", "Icon.Darken", "", vm.ChooseRetouchBrushCommand, ToolKind.Darken));

        var recolor = ToggleTool("Icon.Recolor", "Tool.Recolor", "⇧D", "Tool.RecolorHint", nameof(MainViewModel.RecolorMode),
            () => vm.RecolorMode = !vm.RecolorMode);
        // The recolour and dither toggles use the palette strip's glyphs instead of their toolbar
        // icons, and they live in the strip rather than the toolbar.
        recolor.Content = PaletteStrip.RecolorGlyph;
        PaletteStrip.AddModeButton(recolor, "Palette.Recolor");
        var dither = ToggleTool("Icon.Dither", "Tool.Dither", "⇧P", "Tool.DitherHint", nameof(MainViewModel.DitherMode),
            () => vm.DitherMode = !vm.DitherMode);
        dither.Content = PaletteStrip.DitherGlyph;
        // A right click opens the dither settings instead of toggling, in the same way the grid
        // button opens its popup.
        dither.MouseRightButtonUp += (_, e) =>
        {
            vm.ShowDitherSettingsCommand.Execute(null);
            e.Handled = true;
        };
        PaletteStrip.AddModeButton(dither, "Palette.Dither");
        ToolsMenu.Items.Add(MenuEntry("Tool.BrushRotate", "Icon.Rotate", "T", vm.RotateBrushCommand, null));
        ToolsMenu.Items.Add(MenuEntry("Tool.BrushScale", "Icon.BrushScale", "Z", vm.ScaleBrushCommand, null));
    }

    /// <summary>
    /// All tool buttons share the "Tools" group. IsChecked is one-way from vm.Tool, so the view
    /// model stays the source of truth, and checking a button writes the tool back through Checked.
    /// </summary>
    private RadioButton ToolRadio(ToolKind tool, string icon, string key, string hintKey)
    {
        var button = new RadioButton
        {
            Style = (Style)FindResource("ToolButton"),
            Content = FindResource(icon),
            GroupName = "Tools",
            ToolTip = ToolTipFor("Tool." + tool, key, hintKey),
        };
        // Show the tooltip even while the button is disabled.
        ToolTipService.SetShowOnDisabled(button, true);
        button.SetBinding(ToggleButton.IsCheckedProperty, new Binding(nameof(MainViewModel.Tool))
        {
            Mode = BindingMode.OneWay,
            Converter = equals,
            ConverterParameter = tool.ToString(),
        });
        button.Checked += (_, _) => vm.Tool = tool;
        return button;
    }

    private RadioButton ToggleTool(string icon, string nameKey, string key, string hintKey, string path, Action toggle)
    {
        // A RadioButton with its own group name per toggle, so it never unchecks other buttons.
        // Click flips the view model value, and the one-way binding then lights or clears the
        // button.
        var button = new RadioButton { Style = (Style)FindResource("ToolButton"), Content = FindResource(icon), GroupName = "Toggle." + nameKey, ToolTip = ToolTipFor(nameKey, key, hintKey) };
        button.SetBinding(ToggleButton.IsCheckedProperty, new Binding(path) { Mode = BindingMode.OneWay });
        button.Click += (_, _) => toggle();
        return button;
    }

    private RadioButton ModeButton(string icon, string nameKey, string key, string hintKey, ICommand command,
        string litWhenBrushMode)
    {
        var button = new RadioButton
        {
            Style = (Style)FindResource("ToolButton"),
            Content = FindResource(icon),
            GroupName = "Mode." + nameKey,
            Command = command,
            ToolTip = ToolTipFor(nameKey, key, hintKey),
        };
        button.SetBinding(ToggleButton.IsCheckedProperty, new Binding(nameof(MainViewModel.BrushMode))
        {
            Mode = BindingMode.OneWay,
            Converter = equals,
            ConverterParameter = litWhenBrushMode,
        });
        // The Brush switch says why it does nothing when disabled.
        if (litWhenBrushMode == "True")
        {
            ToolTipService.SetShowOnDisabled(button, true);
            button.IsEnabledChanged += (_, _) =>
                button.ToolTip = ToolTipFor(nameKey, key, button.IsEnabled ? hintKey : "Tool.NoBrush");
            if (!button.IsEnabled) button.ToolTip = ToolTipFor(nameKey, key, "Tool.NoBrush");
        }
        return button;
    }

    /// <summary>
    /// The tooltip has no hint while enabled and the disabled hint while disabled. The final line
    /// covers a button that starts out disabled.
    /// </summary>
    private Button ActionButton(string icon, string nameKey, string key, string disabledHintKey, ICommand command)
    {
        var button = new Button { Style = (Style)FindResource("Btn.Tool"), Content = FindResource(icon), Command = command, ToolTip = ToolTipFor(nameKey, key, null) };
        ToolTipService.SetShowOnDisabled(button, true);
        button.IsEnabledChanged += (_, _) =>
            button.ToolTip = ToolTipFor(nameKey, key, button.IsEnabled ? null : disabledHintKey);
        if (!button.IsEnabled) button.ToolTip = ToolTipFor(nameKey, key, disabledHintKey);
        return button;
    }

    private MenuItem MenuEntry(string nameKey, string icon, string key, ICommand command, object? parameter)
    {
        var item = new MenuItem { Command = command, CommandParameter = parameter };
        // The ⇧ sign becomes "Maj+" in French and "Shift+" otherwise. This is computed once when
        // the entry is built, while the header follows language changes through its resource
        // reference.
        item.InputGestureText = key.Replace("⇧", Loc.Language == "fr" ? "Maj+" : "Shift+");
        item.Icon = FindResource(icon);
        item.SetResourceReference(HeaderedItemsControl.HeaderProperty, nameKey);
        return item;
    }

    /// <summary>The shared tool tip: the tool's name, its shortcut key, then what it does.</summary>
    private static StackPanel ToolTipFor(string nameKey, string key, string? hintKey)
    {
        // The name is bound to a resource reference, so tooltips follow a language switch without
        // being rebuilt.
        var name = new TextBlock { FontWeight = FontWeights.SemiBold };
        var title = new Run();
        title.SetResourceReference(Run.TextProperty, nameKey);
        name.Inlines.Add(title);
        // The shortcut is shown after four spaces in the accent colour. An empty key shows
        // nothing.
        if (key.Length > 0)
            name.Inlines.Add(new Run("    " + key) { Foreground = (Brush)Application.Current.FindResource("Brush.AccentBright") });

        var panel = new StackPanel();
        panel.Children.Add(name);
        if (hintKey != null)
        {
            var description = new TextBlock { FontSize = 11.5, Margin = new Thickness(0, 3, 0, 0) };
            description.SetResourceReference(TextBlock.TextProperty, hintKey);
            description.SetResourceReference(TextBlock.ForegroundProperty, "Brush.TextMuted");
            panel.Children.Add(description);
        }
        return panel;
    }

    /// <summary>
    /// One item per page, showing the 1-based digit that OnPreviewKeyDown maps to that page. An
    /// item is checked while ActivePage equals its number. Page names are not resource references,
    /// so headers are recomputed on each language change.
    /// </summary>
    private void BuildPagesMenu()
    {
        for (int page = 0; page < Project.PageCount; page++)
        {
            var item = new MenuItem
            {
                Command = vm.SelectPageCommand,
                CommandParameter = page,
                InputGestureText = (page + 1).ToString(),
            };
            item.SetBinding(MenuItem.IsCheckedProperty, new Binding(nameof(MainViewModel.ActivePage))
            {
                Mode = BindingMode.OneWay, Converter = equals, ConverterParameter = page.ToString(),
            });
            // A fresh copy for the language handler: the for variable is shared by all iterations,
            // so capturing page would leave every handler with the final count.
            int index = page;
            item.Header = PageName(index, true);
            LanguageChanged += (_, _) => item.Header = PageName(index, true);
            PagesMenu.Items.Add(item);
        }
        PagesMenu.Items.Add(new Separator());
        var all = new MenuItem { Command = new CommunityToolkit.Mvvm.Input.RelayCommand(vm.SelectAllPages) };
        all.SetResourceReference(HeaderedItemsControl.HeaderProperty, "Page.SelectAll");
        var alone = new MenuItem { Command = new CommunityToolkit.Mvvm.Input.RelayCommand(vm.ClearBatch) };
        alone.SetResourceReference(HeaderedItemsControl.HeaderProperty, "Page.SelectNone");
        alone.SetResourceReference(MenuItem.InputGestureTextProperty, "Key.Escape");
        PagesMenu.Items.Add(all);
        PagesMenu.Items.Add(alone);
        // Select all and select none are enabled only while multi-page selection is on, and this
        // is checked each time the menu opens.
        PagesMenu.SubmenuOpened += (_, _) => all.IsEnabled = alone.IsEnabled = vm.MultiSelectPages;
    }

    private void BuildThemeMenu()
    {
        // Each item adds its own SubmenuOpened handler, which sets the check mark from vm.Theme on
        // every opening, so the marks stay correct however the theme was changed.
        foreach (var theme in ThemeManager.Themes)
        {
            var item = new MenuItem { IsCheckable = true };
            item.SetResourceReference(HeaderedItemsControl.HeaderProperty, "Theme." + theme);
            item.Click += (_, _) => vm.Theme = theme;
            ThemeMenu.Items.Add(item);
            ThemeMenu.SubmenuOpened += (_, _) => item.IsChecked = vm.Theme == theme;
        }
    }

    private void BuildCursorMenu()
    {
        foreach (var name in CanvasCursors.Names)
        {
            // Hovering an item shows the cursor itself. A preview, when one exists, is drawn on a
            // gray chip as the item icon.
            var item = new MenuItem { IsCheckable = true, Cursor = CanvasCursors.Get(name) };
            var preview = CanvasCursors.Preview(name);
            if (preview != null)
                item.Icon = new Border
                {
                    Background = Brushes.DimGray,
                    CornerRadius = new CornerRadius(3),
                    Child = new Image { Source = preview, Width = 20, Height = 20 },
                };
            item.SetResourceReference(HeaderedItemsControl.HeaderProperty, "Cursor." + name);
            item.Click += (_, _) => vm.CanvasCursor = name;
            CursorMenu.Items.Add(item);
            CursorMenu.SubmenuOpened += (_, _) => item.IsChecked = vm.CanvasCursor == name;
        }
    }

    /// <summary>
    /// The logo resource is measured and arranged by hand because it is not in a visual tree, then
    /// drawn into a 64 × 64 bitmap at 96 dpi. Freezing makes the bitmap read-only and usable as the
    /// window icon.
    /// </summary>
    private static BitmapSource RenderLogo()
    {
        var logo = (FrameworkElement)Application.Current.FindResource("Icon.Logo");
        logo.Width = logo.Height = 64;
        logo.Measure(new Size(64, 64));
        logo.Arrange(new Rect(0, 0, 64, 64));
        var bitmap = new RenderTargetBitmap(64, 64, 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(logo);
        bitmap.Freeze();
        return bitmap;
    }

    private void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Shortcuts are skipped while a TextBox has focus, so typed letters reach the text box.
        if (Keyboard.FocusedElement is TextBox) return;
        // With Alt held keys arrive as SystemKey; holding Space switches the canvas to panning.
        var key = e.Key == Key.System ? e.SystemKey : e.Key;
        if (key == Key.Space)
        {
            // Repeated key-down events from a held Space keep pan mode on. OnPreviewKeyUp and
            // Deactivated turn it off.
            Canvas.SetPanMode(true);
            e.Handled = true;
            return;
        }

        var modifiers = Keyboard.Modifiers;
        bool shift = modifiers.HasFlag(ModifierKeys.Shift);
        bool handled = true;
        // Every Control combination returns from this branch. One not listed stays unhandled and
        // never reaches the plain-key switch below. Ctrl+Shift+Z and Ctrl+Y both redo, and
        // Ctrl+Shift+S means Save As.
        if (modifiers.HasFlag(ModifierKeys.Control))
        {
            switch (key)
            {
                case Key.Z: if (shift) vm.RedoCommand.Execute(null); else vm.UndoCommand.Execute(null); break;
                case Key.Y: vm.RedoCommand.Execute(null); break;
                case Key.N: OnNewProject(this, e); break;
                case Key.O: OnOpen(this, e); break;
                case Key.A: vm.CopyScreenToBrushCommand.Execute(null); break;
                case Key.S: Save(shift); break;
                case Key.I: OnImportPicture(this, e); break;
                case Key.E: ExportPng(realAspect: true); break;
                case Key.D: OnExportDsk(this, e); break;
                case Key.D0 or Key.NumPad0: Canvas.FitZoom(); break;
                default: handled = false; break;
            }
            e.Handled = handled;
            return;
        }
        // Alt combinations are left to other handlers, such as menu access keys.
        if (modifiers.HasFlag(ModifierKeys.Alt)) return;
        // Escape is consumed only while a batch page selection is active. Otherwise it passes on.
        if (key == Key.Escape && vm.IsBatch)
        {
            vm.ClearBatch();
            e.Handled = true;
            return;
        }

        // Maps top-row or keypad digits 1 to 8 to page indexes 0 to 7. Example: NumPad3 gives 2.
        // This relies on those Key values being consecutive.
        int page = key >= Key.D1 && key <= Key.D8 ? key - Key.D1
            : key >= Key.NumPad1 && key <= Key.NumPad8 ? key - Key.NumPad1
            : -1;
        if (page >= 0)
        {
            vm.SelectPageCommand.Execute(page);
            e.Handled = true;
            return;
        }

        // For P, D and T the shift-guarded case must come before the plain case for the same key.
        // Left, Right and Return act only while animation is active, and otherwise stay unhandled.
        switch (key)
        {
            case Key.L: vm.Tool = ToolKind.Line; break;
            case Key.C: vm.Tool = ToolKind.Freehand; break;
            case Key.A: vm.Tool = ToolKind.Spray; break;
            case Key.F: vm.Tool = ToolKind.Fill; break;
            case Key.R: vm.Tool = shift ? ToolKind.RectangleFilled : ToolKind.Rectangle; break;
            case Key.E: vm.Tool = shift ? ToolKind.EllipseFilled : ToolKind.Ellipse; break;
            case Key.B: vm.Tool = shift ? ToolKind.BrushLasso : ToolKind.BrushCut; break;
            case Key.I: vm.Tool = ToolKind.Pipette; break;
            case Key.K: vm.ClearPageCommand.Execute(null); break;
            case Key.G: vm.Grid.IsVisible = !vm.Grid.IsVisible; break;
            case Key.M: if (shift) vm.ToggleTileModeCommand.Execute(null); else vm.Animation.IsActive = !vm.Animation.IsActive; break;
            case Key.Left when vm.Animation.IsActive: vm.Animation.PreviousCommand.Execute(null); break;
            case Key.Right when vm.Animation.IsActive: vm.Animation.NextCommand.Execute(null); break;
            case Key.Return when vm.Animation.IsActive: vm.Animation.PlayCommand.Execute(null); break;
            case Key.P when shift: vm.ToggleDitherModeCommand.Execute(null); break;
            case Key.P: vm.PixelModeCommand.Execute(null); break;
            case Key.D when shift: vm.ToggleRecolorModeCommand.Execute(null); break;
            case Key.D: vm.Tool = ToolKind.Pencil; break;
            case Key.T when shift: vm.Tool = ToolKind.Text; break;
            case Key.T: vm.RotateBrushCommand.Execute(null); break;
            case Key.Z: vm.ScaleBrushCommand.Execute(null); break;
            case Key.H: vm.FlipBrushHorizontalCommand.Execute(null); break;
            case Key.V: vm.FlipBrushVerticalCommand.Execute(null); break;
            case Key.X: vm.SwapInksCommand.Execute(null); break;
            case Key.OemComma: vm.PickUnderPointer(shift); break;
            case Key.U: if (shift) vm.RedoCommand.Execute(null); else vm.UndoCommand.Execute(null); break;
            case Key.Add or Key.OemPlus: vm.ZoomInCommand.Execute(null); break;
            case Key.Subtract or Key.OemMinus: vm.ZoomOutCommand.Execute(null); break;
            case Key.F1: OnShortcuts(this, e); break;
            default: handled = false; break;
        }
        e.Handled = handled;
    }

    private void OnPreviewKeyUp(object sender, KeyEventArgs e)
    {
        // Only a Space release matters here; it ends the panning started in OnPreviewKeyDown.
        if (e.Key != Key.Space) return;
        Canvas.SetPanMode(false);
        e.Handled = true;
    }

    private void OnNewProject(object sender, RoutedEventArgs e)
    {
        // The new-project dialog opens with the current machine and format preselected. Cancelling
        // it keeps the current project.
        if (!ConfirmDiscard()) return;
        var dialog = new NewProjectDialog(this, vm.Project.Machine, vm.Format);
        if (dialog.ShowDialog() == true) vm.NewProject(dialog.Machine, dialog.Format);
    }

    private void OnEditBorder(object sender, RoutedEventArgs e) => EditPenColor(Palette.BorderPen);

    private void EditPenColor(int pen)
    {
        // The border pen gets its own title. Any other pen gets a title that includes its number.
        var title = pen == Palette.BorderPen ? Get("Picker.BorderTitle") : Format("Picker.InkTitle", pen);
        var dialog = new ColorPickerDialog(this, title, vm.Palette[pen], vm.Profile);
        if (dialog.ShowDialog() == true) vm.SetPenColor(pen, dialog.Selected);
    }

    private void OnBasicLine(object sender, RoutedEventArgs e)
        => new BasicLineDialog(this, vm.Palette, vm.Format.Mode).ShowDialog();
    private void OnZoomFit(object sender, RoutedEventArgs e) => Canvas.FitZoom();
    private void OnLanguage(object sender, RoutedEventArgs e) => vm.Language = (string)((MenuItem)sender).Tag;
    private void OnShortcuts(object sender, RoutedEventArgs e) => new ShortcutsDialog(this).ShowDialog();
    private void OnAbout(object sender, RoutedEventArgs e) => new AboutDialog(this).ShowDialog();

    private void OnMinimize(object sender, RoutedEventArgs e) => WindowState = WindowState.Minimized;
    private void OnMaximize(object sender, RoutedEventArgs e)
        => WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
    private void OnQuit(object sender, RoutedEventArgs e) => Close();

    /// <summary>
    /// Clamps the XAML size and minimum size to the work area, then centres the window in it.
    /// Example: a 1600-wide window on a 1366-wide area becomes 1366 wide with Left equal to
    /// area.Left.
    /// </summary>
    private void FitScreen(Rect area)
    {
        MinWidth = Math.Min(MinWidth, area.Width);
        MinHeight = Math.Min(MinHeight, area.Height);
        Width = Math.Min(Width, area.Width);
        Height = Math.Min(Height, area.Height);
        WindowStartupLocation = WindowStartupLocation.Manual;
        Left = area.Left + (area.Width - Width) / 2;
        Top = area.Top + (area.Height - Height) / 2;
    }

    /// <summary>
    /// The maximised window extends past the screen edge, outline and all; pull it back in and
    /// swap the maximise glyph for the restore one.
    /// </summary>
    private void UpdateMaximizedState()
    {
        bool maximized = WindowState == WindowState.Maximized;
        RootBorder.Margin = maximized ? new Thickness(7) : new Thickness(0);
        RootBorder.BorderThickness = maximized ? new Thickness(0) : new Thickness(1);
        MaximizeGlyph.Data = (Geometry)FindResource(maximized ? "Glyph.Restore" : "Glyph.Maximize");
    }

    private void OnClosing(object? sender, CancelEventArgs e)
    {
        // Cancels closing only when there are unsaved changes and the user declines to quit.
        // Otherwise the window closes.
        if (vm.IsModified && !MessageDialog.Confirm(this, Get("Confirm.Quit"), Get("Confirm.QuitButton"))) e.Cancel = true;
    }
}
