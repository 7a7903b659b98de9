namespace TitanPaint.Core.Tools;

/// <summary>
/// Which of Pixel Perfect's fixes run: one-pixel corners, single bumps and notches, isolated
/// pixels, and how many passes (1 to 3).
/// </summary>
public sealed record PixelPerfectOptions(bool Corners, bool BumpsAndNotches, bool Isolated, int Passes);
