using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using TitanPaint.App.Dialogs;
using TitanPaint.App.Imaging;
using TitanPaint.App.Printing;
using TitanPaint.App.Services;
using TitanPaint.Core.Formats;
using TitanPaint.Core.Imaging;
using TitanPaint.Core.Palette;
using TitanPaint.Core.Project;
using TitanPaint.Core.Themes;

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
