using TitanPaint.Core.Hardware;
using TitanPaint.Core.Imaging;

namespace TitanPaint.Core.Tools;

/// <summary>
/// The retouching algorithms: background detection, Element Counter, outliner, Pixel Perfect,
/// clean-up, colour stepper and antialiaser. Each one acts on a zone of one or two same-sized
/// indexed pictures.
/// </summary>
public static class Retouch
{
    /// <summary>The largest side of a brush.</summary>
    public const int MaxBrushSize = 20;

    private static readonly (int X, int Y)[] Four = [(1, 0), (-1, 0), (0, 1), (0, -1)];
    private static readonly (int X, int Y)[] Eight = [(1, 0), (-1, 0), (0, 1), (0, -1), (1, 1), (-1, -1), (1, -1), (-1, 1)];

    /// <summary>The ink that covers the most area of the zone, the target's default.</summary>
    public static byte Background(IndexedImage image, PixelRect zone)
    {
        // Clipping first keeps every read inside the picture; an empty zone leaves all counts at
        // zero and the answer is ink 0.
        zone = zone.ClipTo(image);
        var area = new int[256];
        for (int y = zone.Y0; y <= zone.Y1; y++)
        for (int x = zone.X0; x <= zone.X1; x++)
            area[image[x, y]]++;
        // Starting at 0 and replacing only on a strictly larger count makes the lowest ink index
        // win a tie.
        int best = 0;
        for (int i = 1; i < area.Length; i++)
            if (area[i] > area[best]) best = i;
        return (byte)best;
    }

    /// <summary>Counts the groups of connected (8-way) non-background ink in the zone, the
    /// way the Element Counter's dialog reports them.</summary>
    public static int CountElements(IndexedImage image, byte background, PixelRect zone)
    {
        zone = zone.ClipTo(image);
        // Sized to the whole picture, not the zone, so indexing uses the picture's own width.
        var seen = new bool[image.Width * image.Height];
        var stack = new Stack<(int X, int Y)>();
        int count = 0;
        for (int y = zone.Y0; y <= zone.Y1; y++)
        for (int x = zone.X0; x <= zone.X1; x++)
        {
            // Each unseen ink pixel starts one new group; the flood below marks its whole group so
            // it is counted once.
            if (seen[y * image.Width + x] || image[x, y] == background) continue;
            count++;
            seen[y * image.Width + x] = true;
            stack.Push((x, y));
            while (stack.Count > 0)
            {
                var p = stack.Pop();
                foreach (var (dx, dy) in Eight)
                {
                    int nx = p.X + dx, ny = p.Y + dy;
                    // The flood stops at the zone's edge, so a shape cut by the zone can count as
                    // two or more elements.
                    if (zone.Contains(nx, ny) && !seen[ny * image.Width + nx] && image[nx, ny] != background)
                    {
                        seen[ny * image.Width + nx] = true;
                        stack.Push((nx, ny));
                    }
                }
            }
        }
        return count;
    }

    /// <summary>Traces an outline around the drawing: every background pixel within the brush's
    /// reach of ink (for the inside mode, every ink pixel within reach of background), the brush
    /// being an ellipse, or a rectangle when square. Returns how many pixels took the ink.</summary>
    public static int Outline(IndexedImage source, IndexedImage target, byte ink, int widthX, int widthY,
        bool outside, bool square, byte background, PixelRect zone)
    {
        zone = zone.ClipTo(source);
        // Negative widths act as zero; with both zero there is no brush and nothing changes.
        widthX = Math.Max(0, widthX);
        widthY = Math.Max(0, widthY);
        if (widthX == 0 && widthY == 0) return 0;
        int width = source.Width, height = source.Height;
        var seed = new bool[width * height];
        for (int y = 0; y < height; y++)
        for (int x = 0; x < width; x++)
            seed[y * width + x] = (source[x, y] != background) == outside;

        var spread = new Dictionary<int, bool[]>();
        // Horizontal spread by a row prefix sum, cached per reach because several brush rows share
        // a half-width.
        bool[] Spread(int reach)
        {
            if (spread.TryGetValue(reach, out var made)) return made;
            var r = new bool[width * height];
            var prefix = new int[width + 1];
            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++) prefix[x + 1] = prefix[x] + (seed[y * width + x] ? 1 : 0);
                for (int x = 0; x < width; x++)
                    r[y * width + x] = prefix[Math.Min(width, x + reach + 1)] - prefix[Math.Max(0, x - reach)] > 0;
            }
            return spread[reach] = r;
        }

        var marked = new bool[width * height];
        // The brush is widthX wide and widthY tall, spread across its whole height: for each
        // thickness of the vertical spread the horizontal spread is the widest that still fits.
        for (int dy = -widthY; dy <= widthY; dy++)
        {
            // Ellipse half-width at this row: widthX 4, widthY 4, dy 2 gives floor(4 * sqrt(0.75))
            // = 3. The 1e-9 keeps exact roots from flooring one short.
            var row = Spread(square || widthY == 0
                ? widthX : (int)Math.Floor(widthX * Math.Sqrt(Math.Max(0, 1 - (double)dy * dy / ((double)widthY * widthY))) + 1e-9));
            // Limits y so that y + dy stays inside the picture.
            for (int y = Math.Max(0, -dy); y < Math.Min(height, height - dy); y++)
            {
                int a = (y + dy) * width, b = y * width;
                for (int x = 0; x < width; x++) if (row[a + x]) marked[b + x] = true;
            }
        }

        int changed = 0;
        for (int y = zone.Y0; y <= zone.Y1; y++)
        for (int x = zone.X0; x <= zone.X1; x++)
            if (!seed[y * width + x] && marked[y * width + x] && target[x, y] != ink)
            {
                target[x, y] = ink;
                changed++;
            }
        return changed;
    }

    /// <summary>Pixel Perfect: removes isolated pixels and straightens out single bumps and
    /// notches and the one-pixel corners of the outlines an artist draws, over up to three
    /// passes. Returns the total of changed pixels.</summary>
    public static int PixelPerfect(IndexedImage source, IndexedImage target, PixelPerfectOptions options, PixelRect zone)
    {
        zone = zone.ClipTo(source);
        // The passes read and write target, so each fix sees the ones already made in this pass
        // and the ones before.
        target.CopyFrom(source);
        int total = 0;
        // Passes are held to 1 to 3; a pass with no change ends the loop early.
        for (int pass = 0; pass < Math.Clamp(options.Passes, 1, 3); pass++)
        {
            int before = total;
            for (int y = zone.Y0; y <= zone.Y1; y++)
            for (int x = zone.X0; x <= zone.X1; x++)
            {
                byte? fixedTo = null;
                // Checks run in this order and the first one that proposes a colour wins.
                if (options.Isolated) fixedTo = IsolatedPixel(target, x, y);
                if (fixedTo is null && options.BumpsAndNotches) fixedTo = BumpOrNotch(target, x, y);
                if (fixedTo is null && options.Corners) fixedTo = Elbow(target, x, y);
                if (fixedTo is { } ink && ink != target[x, y]) { target[x, y] = ink; total++; }
            }
            if (total == before) break;
        }
        return total;
    }

    static byte? IsolatedPixel(IndexedImage image, int x, int y)
    {
        var colour = image[x, y];
        foreach (var (dx, dy) in Eight)
            if (image.Contains(x + dx, y + dy) && image[x + dx, y + dy] == colour) return null;
        // Becomes the most common of its eight neighbours; returns null when none exists, as on a
        // one-pixel picture.
        return Commonest(image, x, y, Eight, colour);
    }

    static byte? BumpOrNotch(IndexedImage image, int x, int y)
    {
        // Border pixels are skipped because the pattern reads one pixel on every side.
        if (x == 0 || y == 0 || x == image.Width - 1 || y == image.Height - 1) return null;
        var colour = image[x, y];
        foreach (var (dx, dy) in Four)
        {
            // Across dx, dy: three pixels of ink in a row (the middle one exposed)...
            int px = dy, py = dx;  // Along the row.
            if (image[x + dx, y + dy] != colour || image[x + dx + px, y + dy + py] != colour ||
                image[x + dx - px, y + dy - py] != colour)
                continue;
            var around = image[x - dx, y - dy];
            // Every other pixel of the 3x3 must be one other colour, so only a lone bump on a flat
            // edge is flattened.
            if (around == colour || image[x - dx + px, y - dy + py] != around ||
                image[x - dx - px, y - dy - py] != around || image[x + px, y + py] != around || image[x - px, y - py] != around)
                continue;
            return around;
        }
        return null;
    }

    static byte? Elbow(IndexedImage image, int x, int y)
    {
        // A pixel of ink with exactly two neighbours, at right angles to each other - a
        // single-pixel corner - is filled in with the colour that appears most around it.
        var colour = image[x, y];
        bool Same(int dx, int dy) => image.Contains(x + dx, y + dy) && image[x + dx, y + dy] == colour;

        var found = new List<(int X, int Y)>(4);
        foreach (var (dx, dy) in Four) if (Same(dx, dy)) found.Add((dx, dy));
        if (found.Count != 2) return null;
        var (a, b) = (found[0], found[1]);
        // A zero dot product means the two neighbours are at right angles.
        if (a.X * b.X + a.Y * b.Y != 0) return null;  // Opposite each other: a straight line, not a corner.
        if (Same(a.X + b.X, a.Y + b.Y) || Same(-a.X - b.X, -a.Y - b.Y)) return null;  // A filled corner.
        if (Same(2 * a.X, 2 * a.Y) && Same(2 * b.X, 2 * b.Y)) return null;  // Part of two longer lines.
        return Commonest(image, x, y, Eight, colour);
    }

    static byte? Commonest(IndexedImage image, int x, int y, (int X, int Y)[] around, byte except)
    {
        Span<int> count = stackalloc int[256];
        int best = -1;
        foreach (var (dx, dy) in around)
        {
            if (!image.Contains(x + dx, y + dy)) continue;
            var ink = image[x + dx, y + dy];
            if (ink == except) continue;
            // Only a strictly higher count takes the lead, so on a tie the neighbour met first in
            // the list wins.
            if (++count[ink] > (best < 0 ? 0 : count[best])) best = ink;
        }
        return best < 0 ? null : (byte)best;
    }

    /// <summary>Clean-up: wipes out small, isolated patches of ink, replacing each with the
    /// colour that touches it the most. Returns how many patches were wiped out.</summary>
    public static int CleanUp(IndexedImage source, IndexedImage target, int maxSize, bool diagonals, PixelRect zone)
    {
        zone = zone.ClipTo(source);
        int width = source.Width;
        // The region of each ink, flooded whole but collected only while it is small enough.
        var seen = new bool[width * source.Height];
        var region = new List<(int X, int Y)>();
        var stack = new Stack<(int X, int Y)>();
        var around = diagonals ? Eight : Four;
        Span<int> adjacent = stackalloc int[256];
        int wiped = 0;
        for (int y = zone.Y0; y <= zone.Y1; y++)
        for (int x = zone.X0; x <= zone.X1; x++)
        {
            if (seen[y * width + x]) continue;
            var ink = source[x, y];
            region.Clear();
            bool small = true, within = true;
            seen[y * width + x] = true;
            stack.Push((x, y));
            while (stack.Count > 0)
            {
                var p = stack.Pop();
                // At most maxSize + 1 points are kept; counting stops growing the list once the
                // patch is too large, but the flood still runs on so every pixel of it is marked
                // seen.
                if (region.Count <= maxSize) region.Add(p); else small = false;
                // A patch reaching outside the zone is left alone, since part of it lies beyond
                // the zone.
                if (!zone.Contains(p.X, p.Y)) within = false;
                foreach (var (dx, dy) in around)
                {
                    int nx = p.X + dx, ny = p.Y + dy;
                    if (source.Contains(nx, ny) && !seen[ny * width + nx] && source[nx, ny] == ink)
                    {
                        seen[ny * width + nx] = true;
                        stack.Push((nx, ny));
                    }
                }
            }
            // An empty region cannot occur; the first pixel is always added.
            if (!small || !within || region.Count > maxSize) continue;
            // The colour that touches this patch of ink the most, counted over the pixels it
            // touches, takes the patch's place.
            adjacent.Clear();
            int best = -1;
            foreach (var p in region)
                foreach (var (dx, dy) in Four)
                {
                    int nx = p.X + dx, ny = p.Y + dy;
                    if (!source.Contains(nx, ny) || source[nx, ny] == ink) continue;
                    var near = source[nx, ny];
                    // Counts each edge contact, so a colour touching the patch on two sides of a
                    // pixel counts twice.
                    if (++adjacent[near] > (best < 0 ? 0 : adjacent[best])) best = near;
                }
            // Only happens when the patch fills the whole picture.
            if (best < 0) continue;  // Nothing around to take the patch's place: leave it.
            // Reads come from source and writes go to target, so a wiped patch never changes how
            // later patches are judged.
            foreach (var p in region) target[p.X, p.Y] = (byte)best;
            wiped++;
        }
        return wiped;
    }

    /// <summary>For each ink, the nearest lighter and the nearest darker ink (-1 where there is
    /// none), chosen by how bright they really are on the screen rather than by their palette index.</summary>
    public static (int[] Lighter, int[] Darker) LightSteps(Palette palette, int inkCount, bool transparentZero = false)
    {
        var shown = Enumerable.Range(0, inkCount).Select(i => palette[i].DisplayRgb).ToArray();
        var lighter = new int[inkCount];
        var darker = new int[inkCount];
        int start = transparentZero ? 1 : 0;
        // With transparent zero, ink 0 has no steps and is never picked as a step for another ink.
        if (transparentZero) lighter[0] = darker[0] = -1;
        for (int i = start; i < inkCount; i++)
        {
            double luma = Luma(shown[i]);
            int light = -1, dark = -1;
            double bestLight = double.MaxValue, bestDark = double.MaxValue;
            for (int j = start; j < inkCount; j++)
            {
                double other = Luma(shown[j]);
                // Luma differences under 4 out of 255 are ignored.
                if (Math.Abs(other - luma) < 4) continue;  // A step that neither side notices is no step at all.
                // A difference of hue weighs twice as much as a difference of brightness.
                double cost = 2 * ChromaDistance(shown[i], shown[j]) + Math.Abs(other - luma);
                if (other > luma && cost < bestLight) { bestLight = cost; light = j; }
                if (other < luma && cost < bestDark) { bestDark = cost; dark = j; }
            }
            lighter[i] = light;
            darker[i] = dark;
        }
        return (lighter, darker);
    }

    /// <summary>Steps the colour under the brush up or down with the supplied step table.</summary>
    public static void Shade(IndexedImage source, IndexedImage target, int[] steps, int x, int y, int width, int height, bool[] done,
        PixelRect? limit = null)
    {
        var brush = BrushArea(x, y, width, height);
        for (int fy = brush.Y0; fy <= brush.Y1; fy++)
        for (int fx = brush.X0; fx <= brush.X1; fx++)
        {
            // The done grid, sized to source, keeps one stroke from stepping the same pixel twice
            // as the brush passes over it again.
            if (!source.Contains(fx, fy) || done[fy * source.Width + fx]) continue;
            if (limit is { } fence && !fence.Contains(fx, fy)) continue;
            done[fy * source.Width + fx] = true;
            int step = steps[source[fx, fy]];
            // A step of -1 leaves the pixel as it is.
            if (step >= 0) target[fx, fy] = (byte)step;
        }
    }

    /// <summary>Shades a whole zone one step across, the Palette panel's lighter/darker buttons.</summary>
    public static int ShadeArea(IndexedImage image, int[] steps, PixelRect zone)
    {
        zone = zone.ClipTo(image);
        int changed = 0;
        for (int y = zone.Y0; y <= zone.Y1; y++)
        for (int x = zone.X0; x <= zone.X1; x++)
        {
            int step = steps[image[x, y]];
            // Changes in place, one step per pixel, so each press moves the zone exactly one step.
            if (step >= 0 && step != image[x, y]) { image[x, y] = (byte)step; changed++; }
        }
        return changed;
    }

    /// <summary>Antialiases the area under the brush: every pixel whose neighbourhood holds a
    /// different colour takes the ink whose displayed colour is nearest the blend of that
    /// neighbourhood, chosen by the eye rather than by ink index. Returns how many changed.</summary>
    public static int Antialias(IndexedImage image, Palette palette, int x, int y, int width, int height, bool transparentZero = false)
    {
        var brush = BrushArea(x, y, width, height).ClipTo(image);
        // Reach is a quarter of the brush side, held between 1 and 5: a brush of 12 reaches 3.
        int reachX = BlendReach(width), reachY = BlendReach(height);
        var shown = Enumerable.Range(0, image.InkCount).Select(i => palette[i].DisplayRgb).ToArray();
        var decided = new List<(int X, int Y, byte Ink)>();
        // What the surrounding colours blend together into, each weighted less the
        // farther it lies from the pixel.
        Span<bool> nears = stackalloc bool[256];
        for (int fy = brush.Y0; fy <= brush.Y1; fy++)
        for (int fx = brush.X0; fx <= brush.X1; fx++)
        {
            double ar = 0, ag = 0, ab = 0, ao = 0;
            bool different = false;
            var centre = image[fx, fy];
            // With transparent zero, clear pixels are neither changed nor mixed into the blend.
            if (transparentZero && centre == 0) continue;
            for (int dy = -reachY; dy <= reachY; dy++)
            for (int dx = -reachX; dx <= reachX; dx++)
            {
                int px = fx + dx, py = fy + dy;
                if (!image.Contains(px, py)) continue;
                var ink = image[px, py];
                if (transparentZero && ink == 0) continue;
                // The test compares displayed colours, so two inks with equal colour count as no
                // difference.
                if (shown[ink] != shown[centre]) different = true;
                // Tent weight: with reach 1 the centre weighs 4, edge neighbours 2 and corners 1.
                double weight = (reachX + 1 - Math.Abs(dx)) * (reachY + 1 - Math.Abs(dy));
                ar += shown[ink].R * weight;
                ag += shown[ink].G * weight;
                ab += shown[ink].B * weight;
                ao += weight;
            }
            if (!different) continue;
            // Find the ink whose display colour is nearest that blend; the pixel only moves
            // when that colour differs from its own.
            var blend = new Rgb24((byte)Math.Round(ar / ao), (byte)Math.Round(ag / ao), (byte)Math.Round(ab / ao));
            // The colours already around the pixel are not chosen for it.
            nears.Clear();
            foreach (var (dx, dy) in Eight)
                if (image.Contains(fx + dx, fy + dy)) nears[image[fx + dx, fy + dy]] = true;
            // The pixel moves only when some ink is strictly nearer the blend than its own colour.
            byte best = centre;
            double bestError = Distance(blend, shown[centre]);
            for (int candidate = transparentZero ? 1 : 0; candidate < shown.Length; candidate++)
            {
                if (shown[candidate] == shown[centre]) continue;  // Every ink of the same colour looks identical.
                bool touching = false;
                for (int i = 0; i < shown.Length && i < nears.Length && !touching; i++)
                    if (nears[i] && shown[i] == shown[candidate]) touching = true;
                if (touching) continue;
                double error = Distance(blend, shown[candidate]);
                if (error < bestError) { bestError = error; best = (byte)candidate; }
            }
            // Changes are collected and applied after the scan so every pixel blends from the
            // unchanged picture.
            if (best != centre) decided.Add((fx, fy, best));
        }
        foreach (var (px, py, ink) in decided) image[px, py] = ink;
        return decided.Count;
    }

    /// <summary>The rectangle the brush covers around (<paramref name="x"/>, <paramref name="y"/>).</summary>
    public static PixelRect BrushArea(int x, int y, int width, int height)
    {
        width = Math.Clamp(width, 1, MaxBrushSize);
        height = Math.Clamp(height, 1, MaxBrushSize);
        // Even sizes lean right and down: width 4 at x 10 covers 9 to 12.
        return new PixelRect(x - (width - 1) / 2, y - (height - 1) / 2, x + width / 2, y + height / 2);
    }

    /// <summary>How far the antialiaser reaches, in pixels, for a brush of side <paramref name="size"/>.</summary>
    public static int BlendReach(int size) => Math.Clamp(Math.Clamp(size, 1, MaxBrushSize) / 4, 1, 5);

    static double Luma(Rgb24 c) => c.R * 0.299 + c.G * 0.587 + c.B * 0.114;

    static double ChromaDistance(Rgb24 a, Rgb24 b)
    {
        var luma = Luma(a);
        var other = Luma(b);
        double r = a.R - luma - (b.R - other), g = a.G - luma - (b.G - other), bl = a.B - luma - (b.B - other);
        return Math.Sqrt(r * r + g * g + bl * bl);
    }

    static double Distance(Rgb24 a, Rgb24 b)
    {
        // How different two colours look: weighted by how the eye sees red, green and blue.
        double r = a.R - b.R, g = a.G - b.G, bl = a.B - b.B;
        // Squared distance is enough here because it is only compared.
        return 2 * r * r + 4 * g * g + 3 * bl * bl;
    }
}
