namespace TitanPaint.Core.Hardware;

/// <summary>A concrete display colour — never a CPC hardware colour value.</summary>
public readonly record struct Rgb24(byte R, byte G, byte B)
{
    /// <summary>
    /// Alpha is always opaque; unchecked is needed because 0xFF000000 does not fit in a signed int.
    /// </summary>
    public int ToArgb() => unchecked((int)0xFF000000) | (R << 16) | (G << 8) | B;

    public override string ToString() => $"#{R:X2}{G:X2}{B:X2}";
}
