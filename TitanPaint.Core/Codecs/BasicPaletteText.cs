using System.Text;
using TitanPaint.Core.Hardware;

namespace TitanPaint.Core.Codecs;

/// <summary>The INK and BORDER statements that program a palette from BASIC.</summary>
public static class BasicPaletteText
{
    /// <summary>
    /// The colour statements, one INK per pen the mode shows. Classic CPC only:
    /// CPC Plus colours have no firmware number.
    /// </summary>
    public static string InkLine(Palette palette, ScreenMode mode)
    {
        if (palette.Machine != MachineKind.Classic)
            throw new NotSupportedException("BASIC INK statements only address classic CPC colours.");
        var text = new StringBuilder();
        // Only the pens the mode shows get a statement: 16 in mode 0, 4 in mode 1, 2 in mode 2.
        for (var pen = 0; pen < mode.InkCount(); pen++)
            text.Append("INK ").Append(pen).Append(',').Append(palette[pen].FirmwareNumber).Append(':');
        text.Append("BORDER ").Append(palette.Border.FirmwareNumber);
        return text.ToString();
    }
}
