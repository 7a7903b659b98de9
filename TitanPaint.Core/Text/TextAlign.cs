/*
 * Horizontal text alignment: left, centred or right.
 */
namespace TitanPaint.Core.Text;

public enum TextAlign { Left, Center, Right }
