using System.IO;
using System.Windows.Media.Imaging;
using TitanPaint.Core.Text;

namespace TitanPaint.App.Services;

/* The bitmap fonts which the program ships as embedded resources.

   Each font is a PNG glyph sheet, read through [BitmapFont.FromSheet]. */
public static class FontLibrary
{
    /// <summary>
    /// A resource named "TitanPaint.Fonts.Computer.png" yields the face name "Computer".
    /// </summary>
    private const string Prefix = "TitanPaint.Fonts.";

    private static readonly System.Reflection.Assembly Assembly = typeof(FontLibrary).Assembly;
    /// <summary>
    /// Lookups ignore case, so names differing only in case share one entry.
    /// </summary>
    private static readonly Dictionary<string, BitmapFont?> Cache = new(StringComparer.OrdinalIgnoreCase);

    /// Bundled bitmap font names.
    public static IReadOnlyList<string> Names { get; } = Assembly
        .GetManifestResourceNames()
        .Where(n => n.StartsWith(Prefix, StringComparison.Ordinal)
                 && n.EndsWith(".png", StringComparison.OrdinalIgnoreCase))
        .Select(n => n[Prefix.Length..^4])
        .Order(StringComparer.OrdinalIgnoreCase)
        .ToList();

    /* A font, or null if the glyph sheet cannot be read.

       Fonts are cached, so that each sheet is decoded only once. */
    public static BitmapFont? Get(string name)
    {
        if (Cache.TryGetValue(name, out var cached)) return cached;
        try
        {
            using var stream = Assembly.GetManifestResourceStream(Prefix + name + ".png")
                ?? throw new FileNotFoundException(name);
            var (pixels, width, height) = ImageFiles.Load(stream);
            cached = BitmapFont.FromSheet(name, pixels, width, height);
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException
            or NotSupportedException or FileFormatException)
        {
            cached = null;
        }
        // A sheet that failed to load is cached as null too, so it is never decoded again.
        return Cache[name] = cached;
    }

    /* [text] drawn in the font as a picture, with its ink in the given colour. */
    public static System.Windows.Media.Imaging.BitmapSource? Sample(string name, string text, int argb = unchecked((int)0xFFE8DEFF))
    {
        var font = Get(name);
        if (font is null) return null;

        // One cell per character on a single line at scale 1. With 8-pixel cells, "Abc" gives a
        // field 24 pixels wide.
        int width = font.CellWidth * text.Length, height = font.CellHeight;
        var ink = TextLayout.Render(font, text, width, height, TextAlign.Left, 1);

        var pixels = new int[width * height];
        // Unset pixels become 0, which is fully transparent.
        for (int i = 0; i < ink.Length; i++) pixels[i] = ink[i] ? argb : 0;
        return ImageFiles.ToBitmap(pixels, width, height);
    }
}
