/*
 * Changes pixel colours with brightness, per-channel shift, contrast and saturation knobs. Apply
 * works on packed ARGB integers and returns a new array, while ApplyRgb rewrites float triples in
 * place. Both build one Coefficients value from the knobs and pass each pixel's three channels
 * through its Adjust. A channel is shifted, then stretched about 128, then pushed toward or away
 * from the pixel's weighted gray, and it is clamped to 0..255 after each step.
 */
namespace TitanPaint.Core.Imaging;

public sealed record ImageAdjust(
    int Brightness = 0,
    int Contrast = 0,
    int Saturation = 0,
    int Red = 0,
    int Green = 0,
    int Blue = 0)
{
    /// <summary>All the neutral values: Apply returns the picture untouched.</summary>
    public static ImageAdjust None { get; } = new();

    /// <summary>
    /// Values outside Min..Max are stored as given and only clamped when Coefficients is built.
    /// </summary>
    public int Brightness { get; init; } = Brightness;
    public int Contrast { get; init; } = Contrast;
    public int Saturation { get; init; } = Saturation;
    public int Red { get; init; } = Red;
    public int Green { get; init; } = Green;
    public int Blue { get; init; } = Blue;

    /// <summary>Brightness, contrast and saturation range, as the slider reads.</summary>
    public const int Min = -100;
    public const int Max = 100;

    /// <summary>
    /// Record equality compares all six knobs, so this is true only when every knob is zero.
    /// </summary>
    public bool IsNeutral => this == None;

    public int[] Apply(ReadOnlySpan<int> argb)
    {
        var output = new int[argb.Length];
        // Even the neutral case returns a fresh copy, never the input span's memory.
        if (IsNeutral)
        {
            argb.CopyTo(output);
            return output;
        }

        var c = new Coefficients(this);
        for (int p = 0; p < argb.Length; p++)
        {
            int pixel = argb[p];
            double r = (pixel >> 16) & 0xFF;
            double g = (pixel >> 8) & 0xFF;
            double b = pixel & 0xFF;
            c.Adjust(ref r, ref g, ref b);
            // The alpha byte passes through unchanged, and each colour channel is rounded and
            // clamped by Byte.
            output[p] = (int)(pixel & 0xFF000000u) | Byte(r) << 16 | Byte(g) << 8 | Byte(b);
        }
        return output;
    }

    internal void ApplyRgb(float[] rgb)
    {
        if (IsNeutral) return;

        var c = new Coefficients(this);
        // The p + 2 bound means one or two trailing floats that do not form a full triple are left
        // unchanged.
        for (int p = 0; p + 2 < rgb.Length; p += 3)
        {
            double r = rgb[p], g = rgb[p + 1], b = rgb[p + 2];
            c.Adjust(ref r, ref g, ref b);
            rgb[p] = (float)r;
            rgb[p + 1] = (float)g;
            rgb[p + 2] = (float)b;
        }
    }

    /// <summary>
    /// Math.Round rounds halves to even, so 127.5 gives 128 and 128.5 also gives 128.
    /// </summary>
    private static int Byte(double v) => (int)Math.Round(Math.Clamp(v, 0, 255));

    // The values of the knobs, turned into the numbers the loop uses.
    //   shift     : added to each channel (brightness plus the channel's own shift)
    //   slope     : the contrast about 128 (259(c+255)/255(259-c), c in -255..255)
    //   saturation: 0 at -100, 1 at 0, 2 at 100
    // Computed once per picture, not per pixel.
    private readonly struct Coefficients
    {
        private readonly double shiftR;
        private readonly double shiftG;
        private readonly double shiftB;
        private readonly double slope;
        private readonly double saturation;

        public Coefficients(ImageAdjust a)
        {
            // Clamping contrast to 100 keeps it at most 255, so the slope's denominator 255(259−c)
            // stays at 1020 or more. For example, Brightness 20 with Red 10 gives shiftR = 30 ×
            // 2.55 = 76.5.
            double shift = Math.Clamp(a.Brightness, Min, Max);
            shiftR = (Math.Clamp(a.Red, Min, Max) + shift) * 2.55;
            shiftG = (Math.Clamp(a.Green, Min, Max) + shift) * 2.55;
            shiftB = (Math.Clamp(a.Blue, Min, Max) + shift) * 2.55;

            double contrast = Math.Clamp(a.Contrast, Min, Max) * 2.55;
            // Contrast 50 gives c = 127.5 and a slope of about 2.95. Contrast −100 gives slope 0,
            // which flattens every channel to 128, and contrast 100 gives 129.5.
            slope = 259 * (contrast + 255) / (255 * (259 - contrast));

            saturation = 1 + Math.Clamp(a.Saturation, Min, Max) / 100.0;
        }

        public void Adjust(ref double r, ref double g, ref double b)
        {
            r = Channel(r, shiftR);
            g = Channel(g, shiftG);
            b = Channel(b, shiftB);

            // At the default saturation the gray mix would change nothing, so it is skipped.
            if (saturation == 1) return;

            // Around the pixel's own (perceived) brightness.
            double gray = 0.299 * r + 0.587 * g + 0.114 * b;
            r = Math.Clamp(gray + (r - gray) * saturation, 0, 255);
            g = Math.Clamp(gray + (g - gray) * saturation, 0, 255);
            b = Math.Clamp(gray + (b - gray) * saturation, 0, 255);
        }

        private double Channel(double v, double shift)
        {
            // The shift is clamped before contrast is applied, so a channel pushed past 255 is
            // stretched from 255.
            v = Math.Clamp(v + shift, 0, 255);
            return Math.Clamp(slope * (v - 128) + 128, 0, 255);
        }
    }
}
