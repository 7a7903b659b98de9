using TitanPaint.Core.Imaging;

namespace TitanPaint.Core.Tools;

/// <summary>
/// A zone of a picture, in pixels, with both corners inside it: (2, 3)-(2, 3) is one pixel.
/// A zone whose far corner lies before its near one is empty.
/// </summary>
public readonly record struct PixelRect(int X0, int Y0, int X1, int Y1)
{
    public int Width => X1 - X0 + 1;

    public int Height => Y1 - Y0 + 1;

    /// <summary>The zone between two corners given in either order.</summary>
    public static PixelRect Of(int x0, int y0, int x1, int y1) =>
        new(Math.Min(x0, x1), Math.Min(y0, y1), Math.Max(x0, x1), Math.Max(y0, y1));

    /// <summary>The whole picture.</summary>
    public static PixelRect Whole(IndexedImage image) => new(0, 0, image.Width - 1, image.Height - 1);

    public bool Contains(int x, int y) => x >= X0 && x <= X1 && y >= Y0 && y <= Y1;

    /// <summary>The part of the zone inside the picture; it is empty when the zone lies
    /// wholly outside, so loops from X0 to X1 never run.</summary>
    public PixelRect ClipTo(IndexedImage image) =>
        new(Math.Max(X0, 0), Math.Max(Y0, 0), Math.Min(X1, image.Width - 1), Math.Min(Y1, image.Height - 1));
}
