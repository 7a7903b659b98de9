using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using CommunityToolkit.Mvvm.Input;
using TitanPaint.App.Rendering;
using TitanPaint.App.ViewModels;
using TitanPaint.Core.Hardware;
using TitanPaint.Core.Imaging;
using TitanPaint.Core.Tools;

namespace TitanPaint.App.Views;

/// <summary>Displays the active page at the current zoom inside its border, with hover markers, cut,
/// lasso and text zones, a rotation handle, a grid and a preview of the moving brush. Strokes, wheel
/// zoom and panning are handled here.</summary>
public partial class CanvasView : UserControl
{
    private readonly PageBitmap bitmap = new();
    private MainViewModel? vm;

    /// <summary>
    /// defaultPending starts true so the first time the view gets a size, the default zoom is
    /// applied.
    /// </summary>
    private bool defaultPending = true, fitPending;

    private MouseButton? strokeButton; // the button that started the stroke under way

    /// <summary>Start of a pan drag in the viewport, and the scroll offsets at that moment.</summary>
    private Point? panStart;

    private double panStartH, panStartV;

    private int lastPixelX = int.MinValue, lastPixelY = int.MinValue;

    private Core.Tools.Brush? previewBrush;

    private WriteableBitmap? previewBitmap;

    private int previewTransparent = -1;

    private bool panMode;

    public CanvasView()
    {
        InitializeComponent();

        Surface.MouseDown += OnMouseDown;
        Surface.MouseMove += OnMouseMove;
        Surface.MouseUp += OnMouseUp;
        Surface.MouseLeave += (_, _) =>
        {
            // While a stroke holds the capture, the editor keeps its hover position. Only the
            // marker is hidden.
            if (strokeButton is null) vm?.Hover(null, null);
            HideHover();
        };
        // Losing the capture for any reason ends the stroke. EndStroke does nothing if the stroke
        // has already ended.
        Surface.LostMouseCapture += (_, _) => EndStroke();

        Scroller.PreviewMouseWheel += OnMouseWheel;

        // Pan mode drags through the viewport itself, so panning works anywhere — on the picture or around it.
        Scroller.PreviewMouseLeftButtonDown += OnPanDown;
        Scroller.PreviewMouseMove += OnPanMove;
        Scroller.PreviewMouseLeftButtonUp += (_, e) =>
        {
            if (panStart is null) return;
            EndPan();
            e.Handled = true;
        };
        Scroller.LostMouseCapture += (_, _) =>
        {
            if (panStart is not null) EndPan();
        };

        // A zoom asked for before the viewport had a size is applied once it has one.
        SizeChanged += (_, _) =>
        {
            if (defaultPending) ResetZoom();
            else if (fitPending) FitZoom();
        };
    }

    /// <summary>Connects the view to the view-model.</summary>
    public void Attach(MainViewModel viewModel)
    {
        vm = viewModel;
        vm.Changed += OnChanged;
        vm.PropertyChanged += OnViewModelPropertyChanged;
        Surface.Cursor = Pointer();
        vm.Grid.PropertyChanged += (_, _) => UpdateGrid();
        Redraw();
    }

    // ------------------------------------------------------------------ view-model hooks

    /// <summary>Sets the zoom to the largest magnification whose whole document can be seen at once.</summary>
    public void FitZoom()
    {
        if (vm == null || Scroller.ViewportWidth <= 0)
        {
            fitPending = true;
            defaultPending = false;
            return;
        }
        // An explicit fit cancels any pending default zoom, so the next resize keeps the fit.
        fitPending = defaultPending = false;
        var dpi = VisualTreeHelper.GetDpi(this);
        // The stage's margin on each side is subtracted in DIPs, then converted to device pixels so the
        // comparison is against whole device pixels.
        double viewportW = (Scroller.ViewportWidth - 2 * Stage.Margin.Left) * dpi.DpiScaleX;
        double viewportH = (Scroller.ViewportHeight - 2 * Stage.Margin.Top) * dpi.DpiScaleY;
        var f = vm.Format;
        int fit = MainViewModel.ZoomLevels[0];
        foreach (int level in MainViewModel.ZoomLevels)
        {
            int b = vm.ShowBorder ? 1 : 0;
            // Sizes are in device pixels. Each image pixel is PixelWidthUnits wide and each row is
            // 2 units high, the border is added on both sides, and the total is scaled by level /
            // 2. For example, 256 pixels × 2 units at level 3 gives 768.
            double w = (f.Width * ScreenModeInfo.PixelWidthUnits(f.Mode) + b * 2 * f.BorderWidthUnits) * level / 2.0;
            double h = (f.Height * ScreenModeInfo.PixelHeightUnits + b * (f.BorderTopUnits + f.BorderBottomUnits)) * level / 2.0;
            // The last level that fits wins, so with levels in rising order it is the largest. If
            // none fits, the first level is kept.
            if (w <= viewportW && h <= viewportH) fit = level;
        }
        // An unchanged zoom raises no property change, so the layout is refreshed directly.
        if (vm.Zoom == fit) UpdateLayoutSizes();
        else vm.Zoom = fit;
    }

    /// <summary>Sets the default zoom and puts the middle of the picture, not its top-left corner, in view.</summary>
    public void ResetZoom()
    {
        if (vm == null || Scroller.ViewportWidth <= 0)
        {
            defaultPending = true;
            return;
        }
        defaultPending = fitPending = false;
        if (vm.Zoom == MainViewModel.DefaultZoom) UpdateLayoutSizes();
        else vm.Zoom = MainViewModel.DefaultZoom; // the property change resizes the layout
        // The layout must run first so ScrollableWidth and ScrollableHeight belong to the new size
        // before the view is centred.
        UpdateLayout();
        Scroller.ScrollToHorizontalOffset(Scroller.ScrollableWidth / 2);
        Scroller.ScrollToVerticalOffset(Scroller.ScrollableHeight / 2);
    }

    protected override void OnDpiChanged(DpiScale oldDpi, DpiScale newDpi)
    {
        base.OnDpiChanged(oldDpi, newDpi);
        UpdateLayoutSizes();
    }

    // ------------------------------------------------------------------ redraw and layout

    private void OnChanged(object? sender, ProjectChangedEventArgs e)
    {
        switch (e.Kind)
        {
            case ChangeKind.Project: // made or opened: centre the new page
                Redraw();
                ResetZoom();
                break;
            // Content changes on pages other than the active one leave the picture untouched.
            case ChangeKind.PageContent when e.Page != vm!.ActivePage:
                break;
            case ChangeKind.Overlay: // a brush moved over the page: repainting it would copy every pixel
                UpdateOverlay();
                break;
            case ChangeKind.Palette: // the new ink is what gets painted, so the old one's preview must not be kept
                // The cached preview still uses the old ink colours.
                previewBrush = null;
                Redraw();
                break;
            default:
                Redraw();
                break;
        }
    }

    private void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == "Zoom") UpdateLayoutSizes();
        else if (e.PropertyName == "ShowBorder") UpdateLayoutSizes();
        else if (e.PropertyName is "CanvasCursor" or "Tool" or "IsDrawingZone") Surface.Cursor = Pointer();
    }

    private void Redraw()
    {
        if (vm == null) return;
        bitmap.Update(vm.ActiveImage, vm.Palette, vm.Profile);
        Picture.Source = bitmap.Bitmap;
        Frame.Background = PageBitmap.ToBrush(vm.Palette.Border, vm.Profile);
        UpdateLayoutSizes();
    }

    /// <summary>Width and height of one image pixel on screen, in device-independent pixels.</summary>
    private (double X, double Y) PixelSizeDip()
    {
        var dpi = VisualTreeHelper.GetDpi(this);
        // Horizontal and vertical sizes come from device pixels and are divided by each axis's own
        // DPI scale, so an image pixel covers whole device pixels.
        double devicePerImage = ScreenModeInfo.PixelWidthUnits(vm!.Format.Mode) * vm.Scale;
        double devicePerRow = ScreenModeInfo.PixelHeightUnits * vm.Scale;
        return (devicePerImage / dpi.DpiScaleX, devicePerRow / dpi.DpiScaleY);
    }

    private void UpdateLayoutSizes()
    {
        if (vm == null) return;
        var dpi = VisualTreeHelper.GetDpi(this);
        var (pixelW, pixelH) = PixelSizeDip();

        Picture.Width = BrushLayer.Width = Overlay.Width = vm.Format.Width * pixelW;
        Picture.Height = BrushLayer.Height = Overlay.Height = vm.Format.Height * pixelH;

        // Border units are scaled by Scale alone, while rows use 2 × Scale.
        double borderW = vm.Format.BorderWidthUnits * vm.Scale / dpi.DpiScaleX;
        double borderT = vm.Format.BorderTopUnits * vm.Scale / dpi.DpiScaleY;
        double borderB = vm.Format.BorderBottomUnits * vm.Scale / dpi.DpiScaleY;
        Frame.Padding = vm.ShowBorder ? new Thickness(borderW, borderT, borderW, borderB) : new Thickness(0);

        HideHover();
        UpdateOverlay();
        UpdateGrid();
    }

    // ------------------------------------------------------------------ pointer

    private (int X, int Y) PixelAt(MouseEventArgs e)
    {
        var p = e.GetPosition(Picture);
        var (pixelW, pixelH) = PixelSizeDip();
        // Floor rather than truncation, so a point just left of or above the picture gives -1
        // instead of 0.
        return ((int)Math.Floor(p.X / pixelW), (int)Math.Floor(p.Y / pixelH));
    }

    private void OnMouseDown(object sender, MouseButtonEventArgs e)
    {
        // Pan mode keeps the pointer for itself (OnPanDown), and a stroke under way keeps its
        // button.
        if (vm == null || panMode || strokeButton is not null) return;
        var (x, y) = PixelAt(e);
        // The middle button picks the ink under the pointer.
        if (e.ChangedButton == MouseButton.Middle)
        {
            vm.PickInk(x, y, false);
            return;
        }
        if (e.ChangedButton is not (MouseButton.Left or MouseButton.Right)) return;
        strokeButton = e.ChangedButton;
        Surface.CaptureMouse();
        // The pressed pixel is the stroke's first, so moves within it are dropped.
        lastPixelX = x;
        lastPixelY = y;
        vm.StrokeBegin(x, y, e.ChangedButton == MouseButton.Right);
    }

    private void OnMouseMove(object sender, MouseEventArgs e)
    {
        if (vm == null) return;
        var (x, y) = PixelAt(e);
        vm.Hover(x, y);
        ShowHover(x, y);

        if (strokeButton is null)
        {
            var cursor = Pointer();
            Surface.Cursor = vm.Tool == ToolKind.Text ? vm.HitText(x, y) switch
            {
                TextGrip.Inside => Cursors.SizeAll,
                TextGrip.TopLeft or TextGrip.BottomRight => Cursors.SizeNWSE,
                TextGrip.TopRight or TextGrip.BottomLeft => Cursors.SizeNESW,
                _ => cursor
            } : cursor;
        }
        // Move events that stay inside the last pixel are dropped, so the editor gets each pixel
        // of a stroke once. The int.MinValue starting values let the first move of a stroke go
        // through.
        if (strokeButton is null || (x == lastPixelX && y == lastPixelY)) return;
        lastPixelX = x;
        lastPixelY = y;
        vm.StrokeMove(x, y, Keyboard.Modifiers.HasFlag(ModifierKeys.Shift));
    }

    private void OnMouseUp(object sender, MouseButtonEventArgs e)
    {
        // With no stroke under way, strokeButton is null and never equals a real button, so stray
        // releases are ignored.
        if (e.ChangedButton != strokeButton) return;
        Surface.ReleaseMouseCapture();
        EndStroke();
    }

    /// <summary>Closes the stroke under way, if any. Safe to call any number of times: whichever of
    /// releasing the capture or losing it comes, it is the first one to do anything.</summary>
    private void EndStroke()
    {
        if (strokeButton is null) return;
        strokeButton = null;
        vm?.StrokeEnd();
    }

    private void OnMouseWheel(object sender, MouseWheelEventArgs e)
    {
        if (vm == null) return;
        e.Handled = true;

        // The pixel under the pointer stays under it through the zoom: work out its fraction of the
        // picture before zooming, then scroll the new picture the same way round that point.
        var point = e.GetPosition(Picture);
        // A picture with no size yet is treated as if the pointer were at its middle, which avoids
        // dividing by zero.
        double fx = Picture.Width > 0 ? point.X / Picture.Width : 0.5;
        double fy = Picture.Height > 0 ? point.Y / Picture.Height : 0.5;

        int before = vm.Zoom;
        if (e.Delta > 0) vm.ZoomInCommand.Execute(null);
        else vm.ZoomOutCommand.Execute(null);
        // At the end of the zoom range nothing changes, so the scroll and the pending zoom
        // requests are left as they were.
        if (vm.Zoom == before) return;
        // A wheel zoom counts as the user's choice, so a later resize must not replace it with the
        // default or fit zoom.
        fitPending = defaultPending = false;

        // The layout must run here so Picture.Width and the pointer position already reflect the
        // new zoom before the offsets are worked out.
        UpdateLayout();
        var after = e.GetPosition(Picture);
        // If the pointer sat at fx = 0.25 and the picture is now 800 wide, that pixel is at 200.
        // If the pointer reads 350 in the new picture, scrolling 150 less puts the pixel back
        // under it.
        Scroller.ScrollToHorizontalOffset(Scroller.HorizontalOffset + fx * Picture.Width - after.X);
        Scroller.ScrollToVerticalOffset(Scroller.VerticalOffset + fy * Picture.Height - after.Y);
    }

    /// <summary>The canvas pointer: a cross while a zone is drawn, the retouch tools' own cursors, otherwise
    /// the chosen canvas cursor.</summary>
    private Cursor Pointer()
        => vm == null ? Cursors.Arrow
         : vm.IsDrawingZone ? Cursors.Cross
         : vm.Tool == ToolKind.Sponge ? CanvasCursors.Sponge
         : vm.Tool == ToolKind.Shade ? CanvasCursors.Shade
         : vm.Tool == ToolKind.Darken ? CanvasCursors.Darken
         : CanvasCursors.Get(vm.CanvasCursor);

    // ------------------------------------------------------------------ hover and overlay layers

    private void ShowHover(int x, int y)
    {
        if (vm == null || !vm.ActiveImage.Contains(x, y))
        {
            HideHover();
            return;
        }

        var (pixelW, pixelH) = PixelSizeDip();
        var dpi = VisualTreeHelper.GetDpi(this);
        var area = vm.IsDrawingZone ? null : vm.RetouchBrushArea(x, y);
        var rect = area ?? new PixelRect(x, y, x, y);
        // The threshold is measured in device pixels, not DIPs. A larger retouch area is always
        // marked.
        if (pixelW * dpi.DpiScaleX < 3 && rect.Width == 1 && rect.Height == 1)
        {
            HideHover(); // a single pixel under three device pixels wide is too small to mark
            return;
        }

        // Two outlines — one white, one black, offset by one device pixel — so the edge is
        // visible whatever the surface underneath happens to be.
        double line = 1 / dpi.DpiScaleX;
        int x0 = rect.X0, y0 = rect.Y0, width = rect.Width, height = rect.Height;
        Place(HoverOuter, x0 * pixelW - line, y0 * pixelH - line, width * pixelW + 2 * line, height * pixelH + 2 * line);
        Place(HoverInner, x0 * pixelW, y0 * pixelH, width * pixelW, height * pixelH);
        HoverOuter.StrokeThickness = HoverInner.StrokeThickness = line;
        HoverOuter.Visibility = HoverInner.Visibility = Visibility.Visible;
    }

    private static void Place(FrameworkElement element, double left, double top, double width, double height)
    {
        Canvas.SetLeft(element, left);
        Canvas.SetTop(element, top);
        // Width and height never go below 1, so a zero or negative size still gives a visible
        // element.
        element.Width = Math.Max(1, width);
        element.Height = Math.Max(1, height);
    }

    private void HideHover()
    {
        HoverOuter.Visibility = HoverInner.Visibility = Visibility.Collapsed;
    }

    /// <summary>Shows whichever overlays are currently in use and hides the rest.</summary>
    private void UpdateOverlay()
    {
        if (vm == null) return;
        var (pixelW, pixelH) = PixelSizeDip();
        var dpi = VisualTreeHelper.GetDpi(this);
        double line = 1 / dpi.DpiScaleX;
        // The tag is hidden first and each ShowInfo replaces the one before, so with several
        // overlays the last one shown wins.
        InfoTag.Visibility = Visibility.Collapsed;

        // The moving brush is previewed at the cell where it would be applied.
        if (vm.OverlayBrush is { } brush)
        {
            BrushPreview.Source = PreviewBitmap(brush);
            Place(BrushPreview, vm.OverlayBrushX * pixelW, vm.OverlayBrushY * pixelH,
                brush.Width * pixelW, brush.Height * pixelH);
            BrushPreview.Visibility = Visibility.Visible;
        }
        else BrushPreview.Visibility = Visibility.Collapsed;

        // The cut rectangle, or else the retouch zone: two outlines — one white, one black, offset by one
        // device pixel — so the edge is visible whatever the surface underneath is.
        (int X0, int Y0, int X1, int Y1)? swept = vm.RetouchZone is { } zone ? (zone.X0, zone.Y0, zone.X1, zone.Y1) : null;
        // The cut rectangle takes precedence over the retouch zone. Its corners can come in either
        // order and are sorted here. The +1 counts both end pixels, so corners 2 and 5 give a
        // width of 4.
        if ((vm.CutRectangle ?? swept) is var (ax, ay, bx, by))
        {
            int x0 = Math.Min(ax, bx), y0 = Math.Min(ay, by);
            int width = Math.Abs(bx - ax) + 1, height = Math.Abs(by - ay) + 1;
            Place(CutOuter, x0 * pixelW - line, y0 * pixelH - line, width * pixelW + 2 * line, height * pixelH + 2 * line);
            Place(CutInner, x0 * pixelW, y0 * pixelH, width * pixelW, height * pixelH);
            CutOuter.StrokeThickness = CutInner.StrokeThickness = line;
            CutOuter.Visibility = CutInner.Visibility = Visibility.Visible;
            ShowInfo($"{width} × {height}", (x0 + width) * pixelW + 6, (y0 + height) * pixelH + 4);
        }
        else CutOuter.Visibility = CutInner.Visibility = Visibility.Collapsed;

        if (vm.LassoPath is { Count: > 0 } lasso)
        {
            var points = new PointCollection(lasso.Count + 1);
            // Points go through pixel centres, so the outline runs through the middle of each
            // selected pixel.
            foreach (var (x, y) in lasso) points.Add(new Point((x + 0.5) * pixelW, (y + 0.5) * pixelH));
            points.Add(points[0]); // closed, like the selection it is drawn as
            LassoOuter.Points = LassoInner.Points = points;
            LassoOuter.Visibility = LassoInner.Visibility = Visibility.Visible;
        }
        else LassoOuter.Visibility = LassoInner.Visibility = Visibility.Collapsed;

        // The text zone, with a grip at each corner and a size tag while a stroke is under way.
        var cornerGrips = new[] { TextGrip0, TextGrip1, TextGrip2, TextGrip3 };
        if (vm.TextZone is var (zx0, zy0, zx1, zy1))
        {
            // Both corners count, so a zone from 3 to 3 is one pixel wide.
            int width = zx1 - zx0 + 1, height = zy1 - zy0 + 1;
            Place(TextOuter, zx0 * pixelW - line, zy0 * pixelH - line, width * pixelW + 2 * line, height * pixelH + 2 * line);
            Place(TextInner, zx0 * pixelW, zy0 * pixelH, width * pixelW, height * pixelH);
            TextOuter.StrokeThickness = TextInner.StrokeThickness = line;
            TextOuter.Visibility = TextInner.Visibility = Visibility.Visible;

            // A grip centred on each corner of the zone.
            double left = zx0 * pixelW, right = (zx1 + 1) * pixelW, top = zy0 * pixelH, bottom = (zy1 + 1) * pixelH;
            double[] gx = { left, right, left, right }, gy = { top, top, bottom, bottom };
            for (int i = 0; i < 4; i++)
            {
                Canvas.SetLeft(cornerGrips[i], gx[i] - cornerGrips[i].Width / 2);
                Canvas.SetTop(cornerGrips[i], gy[i] - cornerGrips[i].Height / 2);
                cornerGrips[i].Visibility = Visibility.Visible;
            }
            if (strokeButton is not null) ShowInfo($"{width} × {height}", right + 8, bottom + 6);
        }
        else
        {
            TextOuter.Visibility = TextInner.Visibility = Visibility.Collapsed;
            foreach (var grip in cornerGrips) grip.Visibility = Visibility.Collapsed;
        }

        if (vm.RotationHandle is var (ox, oy, kx, ky))
        {
            // The leader runs between pixel centres, not corners.
            double ox1 = (ox + 0.5) * pixelW, oy1 = (oy + 0.5) * pixelH;
            double kx1 = (kx + 0.5) * pixelW, ky1 = (ky + 0.5) * pixelH;
            foreach (var leader in new[] { HandleShadow, HandleLine })
            {
                leader.X1 = ox1; leader.Y1 = oy1; leader.X2 = kx1; leader.Y2 = ky1;
                leader.Visibility = Visibility.Visible;
            }
            Canvas.SetLeft(PivotDot, ox1 - PivotDot.Width / 2);
            Canvas.SetTop(PivotDot, oy1 - PivotDot.Height / 2);
            Canvas.SetLeft(HandleKnob, kx1 - HandleKnob.Width / 2);
            Canvas.SetTop(HandleKnob, ky1 - HandleKnob.Height / 2);
            PivotDot.Visibility = HandleKnob.Visibility = Visibility.Visible;
            ShowInfo(vm.HandleInfo, kx1 + 12, ky1 + 8);
        }
        else HandleShadow.Visibility = HandleLine.Visibility = PivotDot.Visibility = HandleKnob.Visibility = Visibility.Collapsed;
    }

    /// <summary>Shows the floating size-or-angle tag with the given content at a position on the overlay.</summary>
    private void ShowInfo(string text, double left, double top)
    {
        InfoText.Text = text;
        Canvas.SetLeft(InfoTag, left);
        Canvas.SetTop(InfoTag, top);
        InfoTag.Visibility = Visibility.Visible;
    }

    /// <summary>The moving brush drawn as its own image, one pixel per point, each in its ink's colour;
    /// points outside the image and the secondary ink are left transparent.</summary>
    private WriteableBitmap PreviewBitmap(Core.Tools.Brush brush)
    {
        // The cached preview is reused only for the same brush object under the same secondary
        // ink. A palette change clears previewBrush, which forces a rebuild with the new colours.
        if (previewBitmap is not null && ReferenceEquals(brush, previewBrush) && previewTransparent == vm!.SecondaryInk)
            return previewBitmap;
        var colours = ImageRenderer.InkTable(vm!.Palette, vm.Profile);
        var pixels = new int[brush.Width * brush.Height];
        for (int y = 0; y < brush.Height; y++)
            for (int x = 0; x < brush.Width; x++)
            {
                byte value = brush[x, y];
                // Index 255, the secondary ink and any index past the ink table all become 0. In
                // Bgra32 that is fully transparent. Every other point gets its colour with the
                // alpha byte forced to opaque.
                pixels[y * brush.Width + x] = value == 255 || value == vm.SecondaryInk || value >= colours.Length
                    ? 0 : unchecked((int)0xFF000000) | colours[value];
            }
        var bitmap = new WriteableBitmap(brush.Width, brush.Height, 96, 96, PixelFormats.Bgra32, null);
        // The stride is the width times 4 bytes for one Bgra32 pixel, for example 16 × 4 = 64
        // bytes per row.
        bitmap.WritePixels(new System.Windows.Int32Rect(0, 0, brush.Width, brush.Height), pixels, brush.Width * 4, 0);
        previewBrush = brush;
        previewTransparent = vm.SecondaryInk;
        return previewBitmap = bitmap;
    }

    /// <summary>While on, a left-drag pans the zoomed picture rather than painting, and the pointer shows
    /// a hand instead of the brush.</summary>
    public void SetPanMode(bool on)
    {
        if (panMode == on) return;
        panMode = on;
        // Turning pan mode off in the middle of a drag releases the capture and restores the
        // cursor.
        if (!on && panStart is not null) EndPan();
        UpdatePanCursor();
    }

    private void UpdatePanCursor()
    {
        // Set on the whole view and forced, so the hand shows wherever the pointer is over it.
        Cursor = panMode ? panStart is null ? HandCursors.Open : HandCursors.Closed : null;
        ForceCursor = panMode;
    }

    private void OnPanDown(object sender, MouseButtonEventArgs e)
    {
        // Panning cannot start while a paint stroke holds the pointer.
        if (!panMode || strokeButton is not null) return;
        panStart = e.GetPosition(Scroller);
        panStartH = Scroller.HorizontalOffset;
        panStartV = Scroller.VerticalOffset;
        Scroller.CaptureMouse();
        UpdatePanCursor();
        e.Handled = true;
    }

    private void OnPanMove(object sender, MouseEventArgs e)
    {
        if (panStart is not Point start) return;
        var now = e.GetPosition(Scroller);
        // Offsets are worked out from where the drag began rather than added up step by step, so
        // no error builds up. Dragging right scrolls left.
        Scroller.ScrollToHorizontalOffset(panStartH - (now.X - start.X));
        Scroller.ScrollToVerticalOffset(panStartV - (now.Y - start.Y));
        e.Handled = true;
    }

    private void EndPan()
    {
        panStart = null;
        if (Scroller.IsMouseCaptured) Scroller.ReleaseMouseCapture();
        UpdatePanCursor();
    }

    /// <summary>Shows or hides the grid and lays it out for the options and the zoom. The layer itself is a
    /// custom element (<see cref="GridLayer"/>).</summary>
    private void UpdateGrid()
    {
        if (vm == null) return;
        var grid = vm.Grid;
        GridLines.Visibility = grid.IsVisible ? Visibility.Visible : Visibility.Collapsed;
        if (!grid.IsVisible) return;
        var (pixelW, pixelH) = PixelSizeDip();
        var colour = (Color)ColorConverter.ConvertFromString(GridOptions.Colours[grid.ColourIndex])!;
        GridLines.Update(vm.Format.Width, vm.Format.Height, grid.CellWidth, grid.CellHeight,
                         grid.OffsetX, grid.OffsetY, pixelW, pixelH, colour, grid.Opacity);
    }
}
