using TitanPaint.Core.Imaging;

namespace TitanPaint.Core.Tools;

/// <summary>
/// The drawing tools' shapes: lines, rectangles and ellipses between two corners given in either
/// order, flood fills and spray. Shapes go pixel by pixel to a plot callback, each pixel once,
/// and may reach outside the picture: the callback clips.
/// </summary>
public static class Raster
{
    private static readonly (int X, int Y)[] Four = [(1, 0), (-1, 0), (0, 1), (0, -1)];

    /// <summary>A line with both ends, with no gaps: each step moves one pixel along the longer
    /// axis (Bresenham).</summary>
    public static void Line(int x0, int y0, int x1, int y1, Action<int, int> plot)
    {
        int dx = Math.Abs(x1 - x0), dy = -Math.Abs(y1 - y0);
        int sx = x0 < x1 ? 1 : -1, sy = y0 < y1 ? 1 : -1;
        int error = dx + dy;
        while (true)
        {
            plot(x0, y0);
            if (x0 == x1 && y0 == y1) return;
            int twice = 2 * error;
            if (twice >= dy) { error += dy; x0 += sx; }
            if (twice <= dx) { error += dx; y0 += sy; }
        }
    }

    /// <summary>The rectangle with both corners inside it, outlined or filled.</summary>
    public static void Rectangle(int x0, int y0, int x1, int y1, bool filled, Action<int, int> plot)
    {
        var box = PixelRect.Of(x0, y0, x1, y1);
        for (int y = box.Y0; y <= box.Y1; y++)
        for (int x = box.X0; x <= box.X1; x++)
            // The outline is the first and last row and column.
            if (filled || y == box.Y0 || y == box.Y1 || x == box.X0 || x == box.X1) plot(x, y);
    }

    public static void Rectangle(IndexedImage image, int x0, int y0, int x1, int y1, byte ink, bool filled) =>
        Rectangle(x0, y0, x1, y1, filled, (x, y) => image.Plot(x, y, ink));

    /// <summary>The ellipse that fits the rectangle between the two corners and touches its four
    /// sides, outlined or filled.</summary>
    public static void Ellipse(int x0, int y0, int x1, int y1, bool filled, Action<int, int> plot)
    {
        var box = PixelRect.Of(x0, y0, x1, y1);
        // Each row's span of the filled shape: the pixel centres within an ellipse half a pixel
        // larger than the one through the box's edge pixels.
        double cx = (box.X0 + box.X1) / 2.0, cy = (box.Y0 + box.Y1) / 2.0;
        double rx = box.Width / 2.0, ry = box.Height / 2.0;
        var spans = new (int From, int To)[box.Height];
        for (int row = 0; row < box.Height; row++)
        {
            double dy = (box.Y0 + row - cy) / ry;
            double half = rx * Math.Sqrt(Math.Max(0, 1 - dy * dy));
            // Every row keeps at least its middle pixel (two on an even width), so the top and
            // bottom rows of a tall, thin ellipse are not lost.
            spans[row] = (Math.Min((int)Math.Floor(cx), (int)Math.Ceiling(cx - half - 1e-9)),
                          Math.Max((int)Math.Ceiling(cx), (int)Math.Floor(cx + half + 1e-9)));
        }
        for (int row = 0; row < spans.Length; row++)
        {
            var (from, to) = spans[row];
            // The outline is every pixel of the filled shape with a side on the outside: the row
            // above or below does not reach it.
            var above = row > 0 ? spans[row - 1] : (int.MaxValue, int.MinValue);
            var below = row < spans.Length - 1 ? spans[row + 1] : (int.MaxValue, int.MinValue);
            int inFrom = Math.Max(above.Item1, below.Item1), inTo = Math.Min(above.Item2, below.Item2);
            for (int x = from; x <= to; x++)
                if (filled || x == from || x == to || x < inFrom || x > inTo) plot(x, box.Y0 + row);
        }
    }

    public static void Ellipse(IndexedImage image, int x0, int y0, int x1, int y1, byte ink, bool filled) =>
        Ellipse(x0, y0, x1, y1, filled, (x, y) => image.Plot(x, y, ink));

    /// <summary>Fills the area of the clicked pixel's ink (joined by sides, not corners) with the
    /// ink.</summary>
    public static void FloodFill(IndexedImage image, int x, int y, byte ink) =>
        FloodRegion(image, x, y, (px, py) => image[px, py] = ink);

    /// <summary>Hands each pixel of the clicked pixel's area to the callback, once. The whole area
    /// is found before the first call, so the callback may change the picture. A point outside
    /// the picture has no area.</summary>
    public static void FloodRegion(IndexedImage image, int x, int y, Action<int, int> plot)
    {
        if (!image.Contains(x, y)) return;
        var ink = image[x, y];
        var seen = new bool[image.Width * image.Height];
        var region = new List<(int X, int Y)>();
        var stack = new Stack<(int X, int Y)>();
        seen[y * image.Width + x] = true;
        stack.Push((x, y));
        while (stack.Count > 0)
        {
            var p = stack.Pop();
            region.Add(p);
            foreach (var (dx, dy) in Four)
            {
                int nx = p.X + dx, ny = p.Y + dy;
                if (image.Contains(nx, ny) && !seen[ny * image.Width + nx] && image[nx, ny] == ink)
                {
                    seen[ny * image.Width + nx] = true;
                    stack.Push((nx, ny));
                }
            }
        }
        foreach (var (px, py) in region) plot(px, py);
    }

    /// <summary>One puff: <paramref name="count"/> random points within the ellipse of the given
    /// radii around (x, y).</summary>
    public static void Spray(int x, int y, double radiusX, double radiusY, int count, Random random, Action<int, int> plot)
    {
        for (int i = 0; i < count; i++)
        {
            double u, v;
            // Points of the square that fall outside the unit circle are drawn again, so the
            // points spread evenly over the ellipse.
            do
            {
                u = random.NextDouble() * 2 - 1;
                v = random.NextDouble() * 2 - 1;
            } while (u * u + v * v > 1);
            plot(x + (int)Math.Round(u * radiusX), y + (int)Math.Round(v * radiusY));
        }
    }
}
