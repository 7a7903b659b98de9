namespace TitanPaint.Core.Text;

/// <summary>
/// Lays text out for a fixed-width bitmap font: word wraps it into lines that fit a width,
/// places those lines in a box at a left/centre/right alignment, and rasterises the result
/// into a mask the size of the box.
/// </summary>
public static class TextLayout
{
    /// <summary>The lines <paramref name="text"/> occupies at one character per cell of
    /// <paramref name="font"/> scaled by <paramref name="scale"/>: an explicit line break starts
    /// a new line, words wrap at spaces, and a word too long for a line is cut across lines.</summary>
    public static IReadOnlyList<string> Lines(BitmapFont font, string text, int width, int scale = 1)
    {
        // At least one character fits per line, even when the width is smaller than one cell.
        int max = Math.Max(1, width / (font.CellWidth * scale));
        var lines = new List<string>();
        foreach (var raw in text.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n'))
        {
            string line = "";
            // Consecutive spaces give empty words, which keep the spacing within a line.
            foreach (var word in raw.Split(' '))
            {
                // A word that does not fit starts a new line, and a word too long for the line
                // is cut into pieces the length of the line.
                string joined = line.Length == 0 ? word : line + " " + word;
                if (joined.Length <= max) { line = joined; continue; }
                if (line.Length > 0) lines.Add(line);
                string rest = word;
                // Only the last piece of an overlong word stays open for the following words.
                while (rest.Length > max) { lines.Add(rest[..max]); rest = rest[max..]; }
                line = rest;
            }
            // Always added, so an empty paragraph still takes a line.
            lines.Add(line);
        }
        return lines;
    }

    /// <summary>Rasterises <paramref name="text"/> into a <paramref name="width"/> by
    /// <paramref name="height"/> mask, one ink pixel per (optionally enlarged) font pixel,
    /// lines placed from the top and clipped at the box's edges. The font's transparent
    /// margins make the letters' spacing and the line distance.</summary>
    public static bool[] Render(BitmapFont font, string text, int width, int height,
        TextAlign align = TextAlign.Left, int scale = 1)
    {
        var mask = new bool[Math.Max(0, width) * Math.Max(0, height)];
        if (width <= 0 || height <= 0) return mask;
        scale = Math.Clamp(scale, 1, 8);
        int cellW = font.CellWidth * scale, cellH = font.CellHeight * scale;
        var lines = Lines(font, text, width, scale);
        // Only lines that fit fully in the height are drawn.
        for (int row = 0; row < lines.Count && (row + 1) * cellH <= height; row++)
        {
            // Trailing spaces are dropped so they do not push centred or right text.
            var line = lines[row].TrimEnd();
            int left = align switch
            {
                TextAlign.Center => (width - line.Length * cellW) / 2,
                TextAlign.Right => width - line.Length * cellW,
                _ => 0
            };
            for (int i = 0; i < line.Length; i++)
            {
                char c = line[i];
                for (int y = 0; y < font.CellHeight; y++)
                for (int x = 0; x < font.CellWidth; x++)
                    if (font[c, x, y])
                        for (int dy = 0; dy < scale; dy++)
                        for (int dx = 0; dx < scale; dx++)
                        {
                            int px = left + i * cellW + x * scale + dx, py = row * cellH + y * scale + dy;
                            if ((uint)px < (uint)width && (uint)py < (uint)height) mask[py * width + px] = true;
                        }
            }
        }
        return mask;
    }
}
