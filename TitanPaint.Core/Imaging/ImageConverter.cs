using TitanPaint.Core.Hardware;

namespace TitanPaint.Core.Imaging;

/// <summary>
/// Turns an ARGB picture into an indexed image for one screen format, returning the palette the
/// image was mapped against so the caller keeps both together.
/// </summary>
public static class ImageConverter
{
    public static (IndexedImage Image, Palette Palette) Convert(
        ReadOnlySpan<int> argb, int width, int height,
        ScreenFormat format, Palette palette, ImportOptions options)
    {
        // The source must hold at least width times height pixels; extra entries past that are
        // ignored.
        if (width <= 0 || height <= 0 || argb.Length < width * height)
        {
            throw new ArgumentException("Invalid source picture.");
        }

        var work = Resample(argb, width, height, format, options.Scale);
        options.Adjust?.ApplyRgb(work);
        // Only the optimal option derives colours from the picture; otherwise the given palette is
        // cloned so the caller's copy is never changed by the import.
        var chosen = options.Palette == ImportPalette.Optimal
            ? ChoosePalette(work, format.InkCount, palette)
            : palette.Clone();
        return (Map(work, format, chosen, options.Dither), chosen);
    }

    // ---- Resampling ------------------------------------

    /// <summary>
    /// Resamples the source into a 0-255 RGB buffer, aspect corrected for the
    /// target's real on-screen shape, averaging every source pixel each target
    /// pixel covers (one one-dimensional area filter per axis, so downscaling
    /// aliases as little as each dimension does alone).
    /// </summary>
    internal static float[] Resample(ReadOnlySpan<int> argb, int srcW, int srcH,
        ScreenFormat format, ImportScale scale)
    {
        int outW = format.Width, outH = format.Height;
        // Aspect correction happens in output pixels: each output pixel is
        // the mode's pixel width in units wide and two units tall.
        double pixelW = ScreenModeInfo.PixelWidthUnits(format.Mode);
        const double pixelH = ScreenModeInfo.PixelHeightUnits;
        var buffer = new float[outW * outH * 3];

        if (scale == ImportScale.Actual)
        {
            // Actual size copies pixels one to one from the top left; whatever the source lacks
            // stays black and whatever exceeds the screen is dropped.
            for (int y = 0; y < Math.Min(outH, srcH); y++)
                for (int x = 0; x < Math.Min(outW, srcW); x++)
                    Store(buffer, (y * outW + x) * 3, argb[y * srcW + x]);
            return buffer;
        }

        // Both sizes are in display units, so a MODE 0 screen of 160 by 200 with two-unit pixels
        // spans 320 by 400 and keeps its real shape.
        double displayW = outW * pixelW, displayH = outH * pixelH;
        double sx = displayW / srcW, sy = displayH / srcH;
        if (scale == ImportScale.Fit)
        {
            // Fit uses the smaller scale for both axes so the whole source shows; the other mode
            // stretches each axis independently to fill the screen.
            sx = sy = Math.Min(sx, sy);
        }

        // The source sits centred, so anything that runs off the screen is
        // cropped - Fit letterboxes whatever cannot fit the aspect.
        double originX = (displayW - srcW * sx) / 2, originY = (displayH - srcH * sy) / 2;

        for (int ty = 0; ty < outH; ty++)
        {
            for (int tx = 0; tx < outW; tx++)
            {
                // Each target pixel maps back to a source span: u0 to u1 across, v0 to v1 down, in
                // source pixel units.
                double u0 = (tx * pixelW - originX) / sx, u1 = ((tx + 1) * pixelW - originX) / sx;
                double v0 = (ty * pixelH - originY) / sy, v1 = ((ty + 1) * pixelH - originY) / sy;
                double cu = (u0 + u1) / 2, cv = (v0 + v1) / 2;

                // Letterbox bars (and anything off the source entirely) stay
                // black.
                if (cu < 0 || cv < 0 || cu >= srcW || cv >= srcH)
                {
                    continue;
                }

                int left = Math.Max(0, (int)Math.Floor(u0));
                // Right and last never fall below left and first, so even a span narrower than one
                // pixel visits at least one source pixel.
                int right = Math.Min(srcW - 1, Math.Max(left, (int)Math.Ceiling(u1) - 1));
                int first = Math.Max(0, (int)Math.Floor(v0));
                int last = Math.Min(srcH - 1, Math.Max(first, (int)Math.Ceiling(v1) - 1));

                double r = 0, g = 0, b = 0, sum = 0;
                for (int srcY = first; srcY <= last; srcY++)
                {
                    double wy = Overlap(srcY, v0, v1);
                    for (int srcX = left; srcX <= right; srcX++)
                    {
                        double w = Overlap(srcX, u0, u1) * wy;
                        if (w <= 0)
                        {
                            continue;
                        }

                        var (pr, pg, pb) = Rgb(argb[srcY * srcW + srcX]);
                        r += pr * w;
                        g += pg * w;
                        b += pb * w;
                        sum += w;
                    }
                }

                // If no source pixel received weight, the pixel under the span's centre is used,
                // so no target inside the picture is left black by rounding.
                if (sum <= 0)
                {
                    Store(buffer, (ty * outW + tx) * 3, argb[
                        Math.Clamp((int)cv, 0, srcH - 1) * srcW + Math.Clamp((int)cu, 0, srcW - 1)]);
                    continue;
                }

                int i = (ty * outW + tx) * 3;
                buffer[i] = (float)(r / sum);
                buffer[i + 1] = (float)(g / sum);
                buffer[i + 2] = (float)(b / sum);
            }
        }
        return buffer;
    }

    // A source pixel covers p .. p + 1; a target range thinner than one pixel
    // takes the pixel under its centre whole rather than a fraction of it.
    private static double Overlap(int p, double a, double b)
    {
        // For a span of 0.4 pixels centred at 3.7, pixel 3 gets weight 1 and its neighbours 0,
        // instead of a fractional 0.4.
        if (b - a < 1)
        {
            double mid = (a + b) / 2;
            return mid >= p && mid < p + 1 ? 1 : 0;
        }

        return Math.Max(0, Math.Min(p + 1, b) - Math.Max(p, a));
    }

    // Composite over black, so transparent areas import as black.
    private static (float r, float g, float b) Rgb(int argb)
    {
        // Each channel is scaled by alpha, so a half-transparent white pixel imports as mid grey.
        float alpha = ((argb >> 24) & 0xFF) / 255f;
        return (((argb >> 16) & 0xFF) * alpha, ((argb >> 8) & 0xFF) * alpha, (argb & 0xFF) * alpha);
    }

    private static void Store(float[] target, int i, int argb)
    {
        (float r, float g, float b) = Rgb(argb);
        target[i] = r;
        target[i + 1] = g;
        target[i + 2] = b;
    }

    // ---- Palette selection -------------------------------

    private static readonly float[] Bayer4 =
    {
        0, 8, 2, 10,
        12, 4, 14, 6,
        3, 11, 1, 9,
        15, 7, 13, 5
    };

    // Weighted: green counts most, red least.
    private static float Distance(float r1, float g1, float b1, float r2, float g2, float b2)
    {
        float dr = r1 - r2, dg = g1 - g2, db = b1 - b2;
        // Squared channel differences with weights 2, 4 and 3; only the ordering of distances
        // matters, so there is no square root.
        return 2 * dr * dr + 4 * dg * dg + 3 * db * db;
    }

    /// <summary>
    /// Picks the palette for an optimal import. The colours are first bucketed
    /// at five bits per channel and averaged per bucket, then chosen from the
    /// hardware colours (Classic) or clustered with k-means under the weighted
    /// distance (PLUS). Deterministic, so importing twice gives the same result.
    /// </summary>
    internal static Palette ChoosePalette(float[] rgb, int count, Palette current)
    {
        var histogram = new Dictionary<int, (double r, double g, double b, int count)>();
        for (int i = 0; i < rgb.Length; i += 3)
        {
            // Channels are truncated to five bits and packed as 15-bit keys, so at most 32768
            // buckets exist whatever the picture size.
            int key = ((int)rgb[i] >> 3) << 10 | ((int)rgb[i + 1] >> 3) << 5 | (int)rgb[i + 2] >> 3;
            var cell = histogram.GetValueOrDefault(key);
            histogram[key] = (cell.r + rgb[i], cell.g + rgb[i + 1], cell.b + rgb[i + 2], cell.count + 1);
        }

        var colours = histogram.Values
            .Select(b => ((float)(b.r / b.count), (float)(b.g / b.count), (float)(b.b / b.count), b.count))
            .ToArray();

        var chosen = current.Machine == MachineKind.Classic
            ? ChooseClassic(colours, count)
            : ChoosePlus(colours, count);

        // The chosen colours go in brightness order; any position beyond them
        // repeats the brightest.
        var palette = current.Clone();
        // Brightness uses the 0.299, 0.587 and 0.114 luma weights on the display colour, so ink 0
        // always ends up darkest.
        var ordered = chosen.OrderBy(c => { var p = c.DisplayRgb; return 0.299 * p.R + 0.587 * p.G + 0.114 * p.B; }).ToList();
        for (int i = 0; i < count; i++)
        {
            // When fewer colours were chosen than inks exist, the remaining inks repeat the
            // brightest chosen colour.
            palette[i] = i < ordered.Count ? ordered[i] : ordered[^1];
        }
        return palette;
    }

    /// <summary>
    /// Picks the hardware colours that most of the image lies nearest to, then
    /// refines the choice over the hardware colours themselves.
    /// </summary>
    private static List<HardwareColor> ChooseClassic((float r, float g, float b, int count)[] colours, int count)
    {
        // The 27 Classic hardware colours are candidates by colour number 0-26.
        var all = Enumerable.Range(0, HardwareColor.ClassicColorCount).Select(HardwareColor.Classic).ToArray();
        var rgb = all.Select(c => c.DisplayRgb).ToArray();
        var candidates = Enumerable.Range(0, all.Length).ToArray();

        int Nearest(float r, float g, float b, IReadOnlyList<int> among)
        {
            int best = among[0];
            float bestD = float.MaxValue;
            foreach (int i in among)
            {
                float d = Distance(r, g, b, rgb[i].R, rgb[i].G, rgb[i].B);
                if (d < bestD)
                {
                    bestD = d;
                    best = i;
                }
            }
            return best;
        }

        var usage = new double[all.Length];
        foreach (var (r, g, b, n) in colours)
        {
            usage[Nearest(r, g, b, candidates)] += n;
        }

        // Colours nearest to no pixel are skipped, so only colours the picture actually uses rank
        // by pixel count.
        var chosen = candidates.Where(c => usage[c] > 0).OrderByDescending(c => usage[c]).Take(count).ToList();

        // A flat image has too few distinct colours for that; fill with the
        // first unused hardware colours.
        if (chosen.Count < count)
        {
            // Filling happens in colour number order, and the refinement pass is skipped because
            // too few distinct colours remain to refine.
            chosen.AddRange(candidates.Where(c => !chosen.Contains(c)).Take(count - chosen.Count));
            return chosen.Select(c => all[c]).ToList();
        }

        // Then refine over the hardware colours themselves.
        for (int round = 0; round < 20; round++)
        {
            var groups = chosen.Select(_ => new List<(float r, float g, float b, int count)>()).ToList();
            foreach (var c in colours)
            {
                groups[chosen.IndexOf(Nearest(c.r, c.g, c.b, chosen))].Add(c);
            }

            bool changed = false;
            for (int i = 0; i < chosen.Count; i++)
            {
                if (groups[i].Count == 0)
                {
                    continue;
                }

                int best = chosen[i];
                double bestCost = double.MaxValue;
                foreach (int candidate in candidates)
                {
                    // A cluster may keep its own colour or move to one no other cluster holds, so
                    // the chosen colours stay distinct.
                    if (candidate != chosen[i] && chosen.Contains(candidate))
                    {
                        continue;
                    }
                    double cost = 0;
                    foreach (var c in groups[i])
                    {
                        cost += c.count * Distance(c.r, c.g, c.b, rgb[candidate].R, rgb[candidate].G, rgb[candidate].B);
                    }
                    if (cost < bestCost)
                    {
                        bestCost = cost;
                        best = candidate;
                    }
                }

                if (best != chosen[i])
                {
                    chosen[i] = best;
                    changed = true;
                }
            }

            // Stops as soon as one round changes nothing, and after 20 rounds at most.
            if (!changed)
            {
                break;
            }
        }

        return chosen.Select(c => all[c]).ToList();
    }

    // k-means in RGB, each centre then rounded to the PLUS colour levels.
    private static List<HardwareColor> ChoosePlus((float r, float g, float b, int count)[] colours, int count)
    {
        const int Rounds = 15;
        // Seeding: the first centre is the colour most pixels agree on
        // (deterministic), and each further centre is the colour furthest from
        // everything chosen so far - weighted with sqrt(count) so one noisy
        // pixel cannot outvote a solid area, without letting the background
        // win every round.
        var centres = new List<(float r, float g, float b)>();
        // Taking the most common colour first makes the seeding repeatable for the same picture.
        var seed = colours.MaxBy(c => c.count);
        centres.Add((seed.r, seed.g, seed.b));
        // There are never more centres than distinct bucket colours, so a flat picture gets fewer
        // centres.
        while (centres.Count < Math.Min(count, colours.Length))
        {
            var next = colours.MaxBy(c => c.count <= 0 ? 0
                : Math.Sqrt(c.count) * centres.Min(k => Distance(c.r, c.g, c.b, k.r, k.g, k.b)));
            centres.Add((next.r, next.g, next.b));
        }

        for (int round = 0; round < Rounds; round++)
        {
            var sums = new double[centres.Count, 4];
            foreach (var (r, g, b, n) in colours)
            {
                int k = 0;
                float best = float.MaxValue;
                for (int i = 0; i < centres.Count; i++)
                {
                    float d = Distance(r, g, b, centres[i].r, centres[i].g, centres[i].b);
                    if (d < best)
                    {
                        best = d;
                        k = i;
                    }
                }
                sums[k, 0] += r * n;
                sums[k, 1] += g * n;
                sums[k, 2] += b * n;
                sums[k, 3] += n;
            }
            for (int i = 0; i < centres.Count; i++)
            {
                // A centre that gained no pixels this round keeps its old position rather than
                // dividing by zero.
                if (sums[i, 3] > 0)
                {
                    centres[i] = ((float)(sums[i, 0] / sums[i, 3]), (float)(sums[i, 1] / sums[i, 3]), (float)(sums[i, 2] / sums[i, 3]));
                }
            }
        }

        // Rounding can merge centres, so duplicates are removed and the shortfall is padded with
        // black.
        var chosen = centres.Select(c => HardwareColor.Plus(Level(c.r), Level(c.g), Level(c.b))).Distinct().ToList();
        while (chosen.Count < count)
        {
            chosen.Add(HardwareColor.Plus(0, 0, 0));
        }
        return chosen;
    }

    /// <summary>
    /// Maps 0-255 onto the 16 PLUS levels: 255 divided by 17 is 15, and 128 gives 7.5 which rounds
    /// to 8.
    /// </summary>
    internal static int Level(float v) => Math.Clamp((int)Math.Round(v / 17f), 0, 15);

    internal static IndexedImage Map(float[] rgb, ScreenFormat format, Palette palette, ImportDither dither)
    {
        int w = format.Width, h = format.Height, inkCount = format.InkCount;
        var colours = Enumerable.Range(0, inkCount).Select(i => palette[i].DisplayRgb).ToArray();
        int Near(float r, float g, float b)
        {
            int best = 0;
            float bestD = float.MaxValue;
            for (int i = 0; i < inkCount; i++)
            {
                float d = Distance(r, g, b, colours[i].R, colours[i].G, colours[i].B);
                if (d < bestD)
                {
                    bestD = d;
                    best = i;
                }
            }
            return best;
        }

        var image = new IndexedImage(w, h, inkCount);
        // Error diffusion writes into this copy, so the caller's buffer stays unchanged.
        var work = (float[])rgb.Clone();
        // Ordered dither strength per machine.
        float amplitude = palette.Machine == MachineKind.Classic ? 64f : 40f;

        float ClampByte(float v) => Math.Clamp(v, 0, 255);

        for (int y = 0; y < h; y++)
        {
            // Serpentine: alternate rows run right to left, so diffusion has
            // no sawtooth drag pushing error one way.
            bool reverse = dither == ImportDither.FloydSteinberg && (y & 1) == 1;
            for (int n = 0; n < w; n++)
            {
                int x = reverse ? w - 1 - n : n;
                int i = (y * w + x) * 3;
                float r = work[i], g = work[i + 1], b = work[i + 2];
                if (dither == ImportDither.Ordered)
                {
                    // The threshold is centred on zero, running from -15/32 to 15/32, so the
                    // average brightness is not shifted.
                    float t = (Bayer4[(y & 3) * 4 + (x & 3)] + 0.5f) / 16f - 0.5f;
                    r += t * amplitude;
                    g += t * amplitude;
                    b += t * amplitude;
                }

                int c = Near(r, g, b);
                image[x, y] = (byte)c;

                if (dither == ImportDither.FloydSteinberg)
                {
                    // Diffusing the clamped error keeps a saturated region
                    // from building up error it cannot use.
                    float errR = ClampByte(r) - colours[c].R;
                    float errG = ClampByte(g) - colours[c].G;
                    float errB = ClampByte(b) - colours[c].B;
                    int step = reverse ? -1 : 1;
                    // Floyd-Steinberg weights, mirrored on reversed rows.
                    Spread(work, w, h, x + step, y, errR, errG, errB, 7f / 16);
                    Spread(work, w, h, x - step, y + 1, errR, errG, errB, 3f / 16);
                    Spread(work, w, h, x, y + 1, errR, errG, errB, 5f / 16);
                    Spread(work, w, h, x + step, y + 1, errR, errG, errB, 1f / 16);
                }
            }
        }
        return image;
    }

    private static void Spread(float[] work, int w, int h, int x, int y, float er, float eg, float eb, float f)
    {
        // The uint casts reject negative coordinates too, so error spilling past any edge is
        // dropped.
        if ((uint)x >= w || (uint)y >= h)
        {
            return;
        }
        int i = (y * w + x) * 3;
        work[i] += er * f;
        work[i + 1] += eg * f;
        work[i + 2] += eb * f;
    }
}
