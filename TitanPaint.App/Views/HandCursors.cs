using System.Windows.Input;

namespace TitanPaint.App.Views;

/// <summary>The pointer of pan mode: an open hand, and a closed one while dragging.</summary>
public static class HandCursors
{
    public static Cursor Open => Cursors.Hand;

    public static Cursor Closed => Cursors.SizeAll;
}
