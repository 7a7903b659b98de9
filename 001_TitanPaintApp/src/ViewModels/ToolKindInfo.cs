namespace TitanPaint.App.ViewModels;

/* Classification of the tools.  Which tools expect a BrushSettings is defined in exactly one
   place, so that "the nib applies" is the same determination wherever it is asked. */
public static class ToolKindInfo
{
    /* The tools that draw with the round nib.  The others have their geometry defined by
       the gesture. */
    public static bool UsesBrush(this ToolKind tool) => tool is ToolKind.Pencil or ToolKind.Eraser
        or ToolKind.Spray or ToolKind.Chalk or ToolKind.Smudge or ToolKind.Ellipse;

    /* The primitive tools, drawn by pressing, dragging and releasing. */
    public static bool IsBrushGesture(this ToolKind tool) => tool is ToolKind.Line or ToolKind.Rectangle
        or ToolKind.Ellipse or ToolKind.Roundrect;

    /* The tools that retouch the pixels already under a rectangular brush. */
    public static bool IsRetouchBrush(this ToolKind tool) => tool is ToolKind.Sponge
        or ToolKind.Shade or ToolKind.Darken;
}
