using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace TitanPaint.App.Services;

/* File formats the program reads and writes.

   Pictures are exchanged as arrays of 32-bit BGRA pixels. */
public static class ImageFiles
{
    /* The largest side accepted when reading, so that a pathological file is rejected rather
       than decoded. */
    private const int MaxSide = 16_384;

    public static (int[] Pixels, int Width, int Height) Load(string path)
    {
        using var stream = File.OpenRead(path);
        return Load(stream);
    }

    /// Loads image from stream.
    public static (int[] Pixels, int Width, int Height) Load(Stream stream)
    {
        // OnLoad decodes the whole stream here, so the caller may dispose it as soon as this
        // returns.
        var frame = BitmapFrame.Create(stream, BitmapCreateOptions.IgnoreColorProfile, BitmapCacheOption.OnLoad);
        // The size is checked before conversion and allocation, so an oversized file costs no
        // pixel buffer.
        if (frame.PixelWidth > MaxSide || frame.PixelHeight > MaxSide)
            throw new InvalidDataException($"{frame.PixelWidth} × {frame.PixelHeight} > {MaxSide} × {MaxSide}");
        // Every source format is converted to Bgra32, so each int is one pixel and a row is width
        // × 4 bytes.
        var image = new FormatConvertedBitmap(frame, PixelFormats.Bgra32, null, 0);
        var pixels = new int[image.PixelWidth * image.PixelHeight];
        image.CopyPixels(pixels, image.PixelWidth * 4, 0);
        return (pixels, image.PixelWidth, image.PixelHeight);
    }

    /* A picture as the image control wants it.  Frozen, so that it can be shared between
       threads. */
    public static BitmapSource ToBitmap(int[] pixels, int width, int height)
    {
        // The pixels must hold at least width × height entries. At 96 dpi one pixel is one WPF
        // unit.
        var bitmap = BitmapSource.Create(width, height, 96, 96, PixelFormats.Bgra32, null, pixels, width * 4);
        bitmap.Freeze();
        return bitmap;
    }

    /* The pixels written as a PNG file. */
    public static void SavePng(string path, int[] pixels, int width, int height)
    {
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(ToBitmap(pixels, width, height)));
        // Overwrites any existing file at the path.
        using var stream = File.Create(path);
        encoder.Save(stream);
    }
}
