/*
 * Plain value enumerations with no behaviour of their own, naming the tools, text-box grips, text
 * sources, retouch operations and change kinds that the view models switch on.
 */
namespace TitanPaint.App.ViewModels;

public enum ToolKind
{
    Pencil,
    Freehand,
    Spray,
    Line,
    Rectangle,
    RectangleFilled,
    Ellipse,
    EllipseFilled,
    Fill,
    Pipette,
    BrushCut,
    BrushLasso,
    BrushRotate,
    BrushScale,
    Text,
    Sponge,
    Shade,
    Darken,
}

public enum TextGrip { None, Inside, TopLeft, TopRight, BottomLeft, BottomRight }

public enum TextSource { Internal, System }

public enum RetouchKind { Outline, PixelPerfect, CleanUp }

public enum ChangeKind { Project, PageContent, Palette, ActivePage, Overlay }
