using TitanPaint.Core.Imaging;

namespace TitanPaint.Core.Tools;

/// <summary>
/// A piece of picture picked up to draw with: one ink per pixel, 255 where the brush has no pixel
/// (outside a lasso, or the corners a rotation opens up). Every transform returns a new brush and
/// keeps the original.
/// </summary>
public sealed class Brush
{
    /// <summary>The value of a point that is not part of the brush.</summary>
    private const byte None = 255;

    private readonly byte[] pixels;

    private Brush(int width, int height, byte[] pixels)
    {
        Width = width;
        Height = height;
        this.pixels = pixels;
    }

    public int Width { get; }

    public int Height { get; }

    public byte this[int x, int y] => pixels[y * Width + x];

    /// <summary>The point of the brush that goes under the pointer: its middle, so that on even
    /// sizes the brush leans right and down, as the retouch brushes do.</summary>
    public int HandleX => (Width - 1) / 2;

    public int HandleY => (Height - 1) / 2;

    /// <summary>Picks up the rectangle between two corners (both inside it, either order); the
    /// part outside the picture is left out. Null when nothing of it lies on the picture.</summary>
    public static Brush? Cut(IndexedImage image, int x0, int y0, int x1, int y1)
    {
        var box = PixelRect.Of(x0, y0, x1, y1).ClipTo(image);
        if (box.Width <= 0 || box.Height <= 0) return null;
        return Make(box.Width, box.Height, (x, y) => image[box.X0 + x, box.Y0 + y]);
    }

    /// <summary>Picks up what a lasso encloses: the pixels its path (closed back to the start)
    /// runs through and those inside it. Null when none of them lies on the picture.</summary>
    public static Brush? CutLasso(IndexedImage image, IReadOnlyList<(int X, int Y)> path)
    {
        if (LassoArea(image, path) is not var (box, inside)) return null;
        return Make(box.Width, box.Height, (x, y) => inside[y * box.Width + x] ? image[box.X0 + x, box.Y0 + y] : None);
    }

    /// <summary>Leaves the area <see cref="Cut"/> picks up in one ink.</summary>
    public static void ClearCut(IndexedImage image, int x0, int y0, int x1, int y1, byte ink) =>
        Raster.Rectangle(image, x0, y0, x1, y1, ink, true);

    /// <summary>Leaves the area <see cref="CutLasso"/> picks up in one ink.</summary>
    public static void ClearLasso(IndexedImage image, IReadOnlyList<(int X, int Y)> path, byte ink)
    {
        if (LassoArea(image, path) is not var (box, inside)) return;
        for (int y = 0; y < box.Height; y++)
        for (int x = 0; x < box.Width; x++)
            if (inside[y * box.Width + x]) image[box.X0 + x, box.Y0 + y] = ink;
    }

    /// <summary>Every pixel but the transparent ink's (and the points with no pixel) in one ink.</summary>
    public Brush Silhouette(byte transparent, byte ink) =>
        Make(Width, Height, (x, y) => this[x, y] is None || this[x, y] == transparent ? this[x, y] : ink);

    /// <summary>Renumbers the inks: <c>map[i]</c> is the ink ink i becomes.</summary>
    public Brush Remap(byte[] map) => Make(Width, Height, (x, y) => this[x, y] is None ? None : map[this[x, y]]);

    public Brush FlipHorizontal() => Make(Width, Height, (x, y) => this[Width - 1 - x, y]);

    public Brush FlipVertical() => Make(Width, Height, (x, y) => this[x, Height - 1 - y]);

    /// <summary>Turns the brush about its middle by <paramref name="degrees"/>, clockwise as the
    /// screen shows it: a pixel is <paramref name="pixelWidthUnits"/> wide and
    /// <paramref name="pixelHeightUnits"/> high there, so on wide pixels a quarter turn changes
    /// how many pixels a side takes. The new brush is just large enough for the turned one; the
    /// corners this opens up are no pixel.</summary>
    public Brush Rotate(double degrees, int pixelWidthUnits, int pixelHeightUnits)
    {
        double angle = degrees * Math.PI / 180, cos = Math.Cos(angle), sin = Math.Sin(angle);
        double w = Width * pixelWidthUnits, h = Height * pixelHeightUnits;
        // The 1e-9 keeps a quarter turn's rounding error from adding a row or column.
        int width = Math.Max(1, (int)Math.Ceiling((Math.Abs(w * cos) + Math.Abs(h * sin)) / pixelWidthUnits - 1e-9));
        int height = Math.Max(1, (int)Math.Ceiling((Math.Abs(w * sin) + Math.Abs(h * cos)) / pixelHeightUnits - 1e-9));
        return Make(width, height, (x, y) =>
        {
            // Each new pixel's centre, in screen units from the middle, turned back onto the
            // original brush. A centre can land on the line between two pixels (a quarter turn
            // on wide pixels); the 1e-9 makes it take the one after, whatever the rounding.
            double u = (x + 0.5) * pixelWidthUnits - width * pixelWidthUnits / 2.0;
            double v = (y + 0.5) * pixelHeightUnits - height * pixelHeightUnits / 2.0;
            int sx = (int)Math.Floor((u * cos + v * sin + w / 2) / pixelWidthUnits + 1e-9);
            int sy = (int)Math.Floor((v * cos - u * sin + h / 2) / pixelHeightUnits + 1e-9);
            return sx >= 0 && sx < Width && sy >= 0 && sy < Height ? this[sx, sy] : None;
        });
    }

    /// <summary>Grows or shrinks the brush by a factor (the view model keeps it within 0.1 to 10);
    /// each side keeps at least one pixel.</summary>
    public Brush Scale(double factor)
    {
        int width = Math.Max(1, (int)Math.Round(Width * factor)), height = Math.Max(1, (int)Math.Round(Height * factor));
        // Each new pixel takes the old pixel under its centre.
        return Make(width, height, (x, y) => this[(int)((x + 0.5) * Width / width), (int)((y + 0.5) * Height / height)]);
    }

    /// <summary>Paints the brush with its handle at (x, y). Points with no pixel and pixels in the
    /// transparent ink leave the picture alone; a silhouette ink paints every other pixel in
    /// that ink; where <paramref name="recolour"/> is given, only the picture pixels it accepts
    /// change. What falls outside the picture is left out.</summary>
    public void Stamp(IndexedImage image, int x, int y, byte transparent, byte? silhouette, Func<int, int, bool>? recolour)
    {
        for (int by = 0; by < Height; by++)
        for (int bx = 0; bx < Width; bx++)
        {
            var ink = this[bx, by];
            int px = x - HandleX + bx, py = y - HandleY + by;
            // The picture is checked first, so the recolour test is never asked about a point
            // off it.
            if (ink is None || ink == transparent || !image.Contains(px, py) || recolour?.Invoke(px, py) == false)
                continue;
            image[px, py] = silhouette ?? ink;
        }
    }

    /// <summary>The brush as the preview shows it with its handle at (x, y): only the pixels over
    /// the picture where <paramref name="where"/> accepts the picture pixel are kept.</summary>
    public Brush MaskedAt(IndexedImage image, int x, int y, Func<int, int, bool> where) =>
        Make(Width, Height, (bx, by) =>
        {
            int px = x - HandleX + bx, py = y - HandleY + by;
            return image.Contains(px, py) && where(px, py) ? this[bx, by] : None;
        });

    static Brush Make(int width, int height, Func<int, int, byte> pixel)
    {
        var pixels = new byte[width * height];
        for (int y = 0; y < height; y++)
        for (int x = 0; x < width; x++)
            pixels[y * width + x] = pixel(x, y);
        return new Brush(width, height, pixels);
    }

    /// <summary>The part of the picture a lasso takes: the box around its path, clipped to the
    /// picture, and which of the box's pixels are in it. Null when none is.</summary>
    static (PixelRect Box, bool[] Inside)? LassoArea(IndexedImage image, IReadOnlyList<(int X, int Y)> path)
    {
        if (path.Count == 0) return null;
        var box = new PixelRect(path.Min(p => p.X), path.Min(p => p.Y), path.Max(p => p.X), path.Max(p => p.Y)).ClipTo(image);
        if (box.Width <= 0 || box.Height <= 0) return null;
        var inside = new bool[box.Width * box.Height];
        void Mark(int x, int y)
        {
            if (box.Contains(x, y)) inside[(y - box.Y0) * box.Width + x - box.X0] = true;
        }
        var crossings = new List<double>();
        for (int y = box.Y0; y <= box.Y1; y++)
        {
            // Even-odd rule at the pixel centres: where the closed path crosses this row, sorted,
            // in and out by pairs. An edge counts from its upper end up to, not including, its
            // lower end, so a vertex shared by two edges crosses once or not at all.
            crossings.Clear();
            for (int i = 0; i < path.Count; i++)
            {
                var (a, b) = (path[i], path[(i + 1) % path.Count]);
                if (a.Y <= y != b.Y <= y)
                    crossings.Add(a.X + (double)(y - a.Y) * (b.X - a.X) / (b.Y - a.Y));
            }
            crossings.Sort();
            for (int i = 0; i + 1 < crossings.Count; i += 2)
                for (int x = (int)Math.Ceiling(crossings[i]); x <= crossings[i + 1]; x++) Mark(x, y);
        }
        // The pixels the path runs through are in it too.
        for (int i = 0; i < path.Count; i++)
            Raster.Line(path[i].X, path[i].Y, path[(i + 1) % path.Count].X, path[(i + 1) % path.Count].Y, Mark);
        return Array.IndexOf(inside, true) < 0 ? null : (box, inside);
    }
}
