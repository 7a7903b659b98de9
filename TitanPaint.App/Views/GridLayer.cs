using System.Windows;
using System.Windows.Media;

namespace TitanPaint.App.Views;

/// <summary>
/// The grid the canvas lays over the picture: a line one device pixel wide on every cell edge,
/// shifted by the grid's offset, in the grid's colour and opacity.
/// </summary>
public sealed class GridLayer : FrameworkElement
{
    private int width, height, cellWidth = 1, cellHeight = 1, offsetX, offsetY;
    private double pixelWidth, pixelHeight;
    private Brush lines = Brushes.Transparent;

    /// <summary>
    /// Lays the grid out for a picture of width × height pixels, each pixelWidth × pixelHeight on
    /// screen, and draws it again.
    /// </summary>
    public void Update(int width, int height, int cellWidth, int cellHeight, int offsetX, int offsetY,
        double pixelWidth, double pixelHeight, Color colour, double opacity)
    {
        this.width = width;
        this.height = height;
        this.cellWidth = Math.Max(1, cellWidth);
        this.cellHeight = Math.Max(1, cellHeight);
        this.offsetX = offsetX;
        this.offsetY = offsetY;
        this.pixelWidth = pixelWidth;
        this.pixelHeight = pixelHeight;
        var brush = new SolidColorBrush(colour) { Opacity = opacity };
        brush.Freeze();
        lines = brush;
        InvalidateVisual();
    }

    protected override void OnRender(DrawingContext dc)
    {
        var dpi = VisualTreeHelper.GetDpi(this);
        // The pixel sizes are whole device pixels, so lines one device pixel wide stay sharp.
        double lineX = 1 / dpi.DpiScaleX, lineY = 1 / dpi.DpiScaleY;
        double right = width * pixelWidth, bottom = height * pixelHeight;
        // The first edge is the offset within one cell: an offset of 10 in cells of 8 gives 2.
        for (int x = offsetX % cellWidth; x <= width; x += cellWidth)
            dc.DrawRectangle(lines, null, new Rect(x * pixelWidth, 0, lineX, bottom));
        for (int y = offsetY % cellHeight; y <= height; y += cellHeight)
            dc.DrawRectangle(lines, null, new Rect(0, y * pixelHeight, right, lineY));
    }
}
