namespace TitanPaint.App.ViewModels;

/* Classification of the tools.  Which tools stamp the picked-up brush is defined in exactly one
   place, so that "the brush applies" is the same determination wherever it is asked. */
public static class ToolKindInfo
{
    /* The tools that plot point by point, and so stamp the brush at each point.  The others
       have their result defined by the gesture. */
    public static bool UsesBrush(this ToolKind tool) => tool is ToolKind.Pencil or ToolKind.Freehand
        or ToolKind.Spray or ToolKind.Line or ToolKind.Rectangle or ToolKind.Ellipse;

    /* The gestures that make or change the brush, after which the tool from before comes back. */
    public static bool IsBrushGesture(this ToolKind tool) => tool is ToolKind.BrushCut or ToolKind.BrushLasso
        or ToolKind.BrushRotate or ToolKind.BrushScale;

    /* The tools that retouch the pixels already under a rectangular brush. */
    public static bool IsRetouchBrush(this ToolKind tool) => tool is ToolKind.Sponge
        or ToolKind.Shade or ToolKind.Darken;
}
