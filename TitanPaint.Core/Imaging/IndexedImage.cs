namespace TitanPaint.Core.Imaging;

/// <summary>
/// The picture an art tool edits: one byte per pixel, holding INK numbers (0-15),
/// stored top row first.
/// </summary>
public sealed class IndexedImage
{
    private readonly byte[] pixels;

    public IndexedImage(int width, int height, int inkCount)
    {
        if (width <= 0) throw new ArgumentOutOfRangeException(nameof(width));
        if (height <= 0) throw new ArgumentOutOfRangeException(nameof(height));
        if (inkCount is not (2 or 4 or 16)) throw new ArgumentOutOfRangeException(nameof(inkCount));

        Width = width;
        Height = height;
        InkCount = inkCount;
        // Row-major storage: pixel (x, y) sits at y times Width plus x.
        pixels = new byte[width * height];
    }

    public int Width { get; }

    public int Height { get; }

    /// <summary>The number of inks the mode offers: 2 MODE 2, 4 MODE 1, 16 MODE 0.</summary>
    public int InkCount { get; }

    public byte this[int x, int y]
    {
        get => pixels[Offset(x, y)];
        set => pixels[Offset(x, y)] = CheckInk(value);
    }

    /// <summary>
    /// The uint casts make negative coordinates fail the same test as coordinates that are too
    /// large.
    /// </summary>
    public bool Contains(int x, int y) => (uint)x < Width && (uint)y < Height;

    /// <summary>Row-major pixel data, one ink number per byte.</summary>
    public ReadOnlySpan<byte> Pixels => pixels;

    public void Fill(byte ink) => Array.Fill(pixels, CheckInk(ink));

    /// <summary>A copy of the current contents, for undo.</summary>
    public byte[] Snapshot() => (byte[])pixels.Clone();

    /// <summary>Restores contents taken with <see cref="Snapshot"/>.</summary>
    public void Restore(ReadOnlySpan<byte> snapshot)
    {
        if (snapshot.Length != pixels.Length)
        {
            throw new ArgumentException("The snapshot does not match this image.", nameof(snapshot));
        }

        // Every byte is checked before anything is copied, so a bad snapshot leaves the image
        // untouched.
        foreach (var ink in snapshot)
        {
            CheckInk(ink);
        }
        snapshot.CopyTo(pixels);
    }

    /// <summary>Sets one pixel, silently ignoring points outside the picture (tools clip at the edges).</summary>
    public void Plot(int x, int y, byte ink)
    {
        if (Contains(x, y))
        {
            pixels[y * Width + x] = CheckInk(ink);
        }
    }

    public IndexedImage Clone()
    {
        var copy = new IndexedImage(Width, Height, InkCount);
        pixels.CopyTo(copy.pixels, 0);
        return copy;
    }

    public void CopyFrom(IndexedImage source)
    {
        if (source.Width != Width || source.Height != Height || source.InkCount != InkCount)
        {
            throw new ArgumentException("Images must have the same size and ink count.", nameof(source));
        }
        source.pixels.CopyTo(pixels, 0);
    }

    /// <summary>
    /// Recolours every pixel through a map: <c>map[i]</c> is the ink ink i becomes.
    /// </summary>
    public void Remap(ReadOnlySpan<byte> map)
    {
        if (map.Length < InkCount)
        {
            throw new ArgumentException("The map must cover every ink.", nameof(map));
        }

        // Map entries past InkCount are ignored, so every existing pixel value has a valid
        // replacement.
        foreach (var ink in map[..InkCount])
        {
            CheckInk(ink);
        }

        for (int i = 0; i < pixels.Length; i++)
        {
            // Pixels are always below InkCount, so indexing into the map cannot overrun it.
            pixels[i] = map[pixels[i]];
        }
    }

    /// <summary>Which inks occur somewhere in the picture.</summary>
    public bool[] UsedInks()
    {
        var used = new bool[InkCount];
        foreach (var pixel in pixels)
        {
            // Every stored pixel passed CheckInk, so it always indexes within used.
            used[pixel] = true;
        }
        return used;
    }

    /// <summary>Whether another image has exactly the same size, ink count and contents.</summary>
    public bool ContentEquals(IndexedImage other) =>
        other.Width == Width && other.Height == Height && other.InkCount == InkCount &&
        pixels.AsSpan().SequenceEqual(other.pixels);

    private int Offset(int x, int y)
    {
        if (!Contains(x, y))
        {
            throw new ArgumentOutOfRangeException(nameof(x), $"Pixel ({x},{y}) is outside {Width}x{Height}.");
        }
        return y * Width + x;
    }

    private byte CheckInk(byte ink)
    {
        if (ink >= InkCount)
        {
            throw new ArgumentOutOfRangeException(nameof(ink), ink, $"This mode only has inks 0-{InkCount - 1}.");
        }
        return ink;
    }
}
