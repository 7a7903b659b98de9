/*
 * Helpers for tests that spell out pictures and brushes as strings of digits, one string per row,
 * with '.' standing for a brush's empty value 255.
 */
using TitanPaint.Core.Imaging;
using TitanPaint.Core.Tools;

namespace TitanPaint.Core.Tests;

/// <summary>Pictures and brushes written as rows of ink digits, '.' where a brush has no pixel.</summary>
static class Pictures
{
    /// <summary>
    /// The width comes from the first row; the image allows 16 inks, one digit each.
    /// </summary>
    public static IndexedImage Make(params string[] rows)
    {
        var image = new IndexedImage(rows[0].Length, rows.Length, 16);
        for (int y = 0; y < rows.Length; y++)
        for (int x = 0; x < rows[y].Length; x++)
            image[x, y] = (byte)(rows[y][x] - '0');
        return image;
    }

    public static string[] Rows(IndexedImage image) => Rows(image.Width, image.Height, (x, y) => image[x, y]);

    public static string[] Rows(Brush brush) => Rows(brush.Width, brush.Height, (x, y) => brush[x, y]);

    /// <summary>
    /// Pixel 255 prints as '.', any other as its digit.
    /// </summary>
    static string[] Rows(int width, int height, Func<int, int, byte> pixel) =>
        Enumerable.Range(0, height)
            .Select(y => new string(Enumerable.Range(0, width).Select(x => pixel(x, y) == 255 ? '.' : (char)('0' + pixel(x, y))).ToArray()))
            .ToArray();
}
