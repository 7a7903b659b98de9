using System.Windows;
using System.Windows.Media;
using TitanPaint.Core.Tools;
using Brush = System.Windows.Media.Brush;

namespace TitanPaint.App.Rendering;

/// <summary>
/// A dither pattern drawn as an image: the set cells of the tile in one brush, the holes in
/// another, or left transparent when there is none.
/// </summary>
public static class DitherPreview
{
    /// <summary>
    /// Columns × rows cells of the given size, each cell taken from the tile shifted by the
    /// offsets, as the dither mode paints them.
    /// </summary>
    public static ImageSource Image(DitherPattern pattern, int columns, int rows, double cellWidth, double cellHeight,
        Brush foreground, Brush? background, int offsetX, int offsetY)
    {
        // One geometry for all the set cells, so neighbouring cells show no seam between them.
        var cells = new GeometryGroup { FillRule = FillRule.Nonzero };
        for (int y = 0; y < rows; y++)
            for (int x = 0; x < columns; x++)
                if (pattern.IsSet(x + offsetX, y + offsetY))
                    cells.Children.Add(new RectangleGeometry(new Rect(x * cellWidth, y * cellHeight, cellWidth, cellHeight)));

        var drawing = new DrawingGroup();
        // The whole area goes under the cells, transparent without a background, so the image
        // keeps its full size even where the edge cells are holes.
        drawing.Children.Add(new GeometryDrawing(background ?? Brushes.Transparent, null,
            new RectangleGeometry(new Rect(0, 0, columns * cellWidth, rows * cellHeight))));
        drawing.Children.Add(new GeometryDrawing(foreground, null, cells));
        return new DrawingImage(drawing);
    }
}
