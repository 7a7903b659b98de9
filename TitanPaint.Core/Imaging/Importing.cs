using System.Buffers.Binary;

namespace TitanPaint.Core.Imaging;

/// <summary>How the picture meets the canvas.</summary>
public enum ImportScale
{
    /// <summary>Proportional: the whole picture, bars around it if needed.</summary>
    Fit = 0,
    /// <summary>One pixel per hardware pixel, from the top-left; the excess is cut off.</summary>
    Actual = 2,
    /// <summary>Filling the canvas, ignoring the aspect ratio.</summary>
    Stretch = 1,
}

/// <summary>What the import brings along.</summary>
public enum ImportPalette
{
    /// <summary>Map onto the new CPC palette only; the project keeps its own inks.</summary>
    Keep,
    /// <summary>Also replace the project's inks by the picture's optimal colors.</summary>
    Optimal,
}

/// <summary>The dither algorithm.</summary>
public enum ImportDither { None, FloydSteinberg, Ordered }
