namespace TitanPaint.Core.Text;

/// <summary>
/// A fixed-width bitmap font: 96 characters from the space onwards, read from a sheet of
/// 3 rows of 32 cells. A sheet drawn with enlarged pixels is brought back to its genuine
/// pixel size, measured from the runs of ink and blank in its cells.
/// </summary>
public sealed class BitmapFont
{
    public const int FirstChar = 32;
    public const int CharCount = 96;
    const int Columns = 32;
    const int Rows = 3;

    readonly bool[] pixels;

    BitmapFont(string name, int cellWidth, int cellHeight, bool[] pixels)
    {
        Name = name;
        CellWidth = cellWidth;
        CellHeight = cellHeight;
        this.pixels = pixels;
    }

    public string Name { get; }
    public int CellWidth { get; }
    public int CellHeight { get; }

    public static BitmapFont FromSheet(string name, ReadOnlySpan<int> argb, int width, int height)
    {
        // The sheet is always split into 32 by 3 cells; leftover pixels on the right or bottom are
        // ignored.
        int glyphW = width / Columns, glyphH = height / Rows;
        if (glyphW < 4 || glyphH < 4 || argb.Length < width * height)
            throw new InvalidDataException($"{name}: a font sheet holds {Rows} rows of {Columns} characters.");

        var ink = new bool[width * height];
        for (int i = 0; i < ink.Length; i++)
        {
            var pixel = argb[i];
            int alpha = pixel >>> 24 & 255, r = pixel >>> 16 & 255, g = pixel >>> 8 & 255, b = pixel & 255;
            // Ink is a pixel at least half opaque and darker than mid-grey: luma times 1000 below
            // 128000.
            ink[i] = alpha >= 128 && r * 299 + g * 587 + b * 114 < 128000;
        }

        int scale = Enlargement(ink, width, height, glyphW, glyphH);
        int cellWidth = glyphW / scale, cellHeight = glyphH / scale;
        var cells = new bool[CharCount * cellWidth * cellHeight];
        for (int c = 0; c < CharCount; c++)
        {
            int x0 = c % Columns * glyphW, y0 = c / Columns * glyphH;
            for (int y = 0; y < cellHeight; y++)
            for (int x = 0; x < cellWidth; x++)
                cells[(c * cellHeight + y) * cellWidth + x] = ink[((y0 + y * scale + scale / 2) * width) + x0 + x * scale + scale / 2];
        }
        return new BitmapFont(name, cellWidth, cellHeight, cells);
    }

    /// <summary>One cell's pixel; blank outside the printable range and outside the cell, so a
    /// caller never needs to clip.</summary>
    public bool this[char c, int x, int y]
    {
        get
        {
            int index = Map(c) - FirstChar;
            // Casting to uint makes negative coordinates fail the same test as overly large ones.
            if (index < 0 || index >= CharCount || (uint)x >= CellWidth || (uint)y >= CellHeight) return false;
            return pixels[(index * CellHeight + y) * CellWidth + x];
        }
    }

    /// <summary>Squeezes any character into the printable range: turns smart quotes and dashes
    /// into plain ones and drops accents; anything else becomes a space.</summary>
    public static char Map(char c)
    {
        // Covers 32 to 126, the 95 printable ASCII characters; index 95 of the font is never
        // reached by Map.
        if ((uint)(c - FirstChar) <= 94) return c;
        switch (c)
        {
            case '‘' or '’': return '\'';
            case '«' or '»' or '“' or '”': return '"';
            case '–' or '—': return '-';
            case '…': return '.';
            case 'œ': return 'o';
            case 'Œ': return 'O';
            case 'æ': return 'a';
            case 'Æ': return 'A';
            case 'ß': return 's';
        }
        // Decomposition splits an accented letter into its base letter and marks, and the first
        // printable base letter is kept.
        var canon = c.ToString().Normalize(System.Text.NormalizationForm.FormD);
        for (int i = 0; i < canon.Length; i++)
        {
            var part = canon[i];
            if ((uint)(part - FirstChar) <= 94 && System.Globalization.CharUnicodeInfo.GetUnicodeCategory(part) != System.Globalization.UnicodeCategory.NonSpacingMark) return part;
        }
        return ' ';
    }

    /// <summary>The size of the squares the glyphs were enlarged with in cells <c>cellW</c>
    /// by <c>cellH</c>, or 1 for a font drawn at its genuine size.</summary>
    static int Enlargement(bool[] ink, int width, int height, int cellW, int cellH)
    {
        int gcd = 0;
        void Runs(Func<int, bool> at, int length)
        {
            int start = -1, blank = -1;
            bool on = false;
            for (int i = 0; i <= length; i++)
            {
                bool have = i < length && at(i);
                if (have != on)
                {
                    // The first run of each line counts only if it is ink; a leading blank run may
                    // be cell margin and is skipped.
                    if (start >= 0 && (on || blank >= 0)) gcd = Gcd(gcd, i - start);
                    if (have && blank < 0) blank = i;
                    start = i;
                    on = have;
                }
            }
        }

        for (int r = 0; r < Rows; r++)
        for (int col = 0; col < Columns; col++)
        {
            int ox = col * cellW, oy = r * cellH;
            for (int y = 0; y < cellH; y++) Runs(i => ink[(oy + y) * width + ox + i], cellW);
            for (int x = 0; x < cellW; x++) Runs(i => ink[(oy + i) * width + ox + x], cellH);
        }
        if (gcd <= 1) return 1;
        while (gcd > 1 && (cellW % gcd != 0 || cellH % gcd != 0)) gcd--;  // A size both cell sides divide.
        return Math.Max(1, gcd);
    }

    static int Gcd(int a, int b)
    {
        while (b != 0) (a, b) = (b, a % b);
        return a;
    }
}
