using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace TitanPaint.App.Services;

/* Which part of the screen a window may use.

   WPF's own notion of the screen is [SystemParameters.WorkArea] — the primary monitor's work area
   in device-independent pixels — which is wrong for a window on a second monitor.  The monitor a
   window is actually on is [ScreenArea]'s answer. */
public static class ScreenArea
{
    /// The work area of the monitor which is showing `window`, in WPF's pixels, excluding the
    /// taskbar, or the whole usable screen when the window has not been shown yet.
    public static Rect For(Window window)
    {
        var handle = new WindowInteropHelper(window).Handle;
        // Before the window has a handle, its owner's monitor stands in.
        if (handle == IntPtr.Zero && window.Owner is { } owner)
            handle = new WindowInteropHelper(owner).Handle;
        // No handle at all: fall back to the primary work area.
        if (handle == IntPtr.Zero) return SystemParameters.WorkArea;

        // Nearest, so a window placed off every monitor still gets a work area.
        var monitor = MonitorFromWindow(handle, DefaultToNearest);
        // Size must be set before the call; the native function rejects the struct otherwise.
        var info = new MonitorInfo { Size = Marshal.SizeOf<MonitorInfo>() };
        if (monitor == IntPtr.Zero || !GetMonitorInfo(monitor, ref info)) return SystemParameters.WorkArea;

        /* `GetMonitorInfo` speaks device pixels, WPF speaks device-independent ones: the monitor's
           composition matrix converts between them. */
        var source = PresentationSource.FromVisual(window)
            ?? (window.Owner is { } sourceOwner ? PresentationSource.FromVisual(sourceOwner) : null);
        // Without a presentation source the identity matrix is used, and device pixels are taken
        // unscaled.
        var device = source?.CompositionTarget?.TransformFromDevice ?? System.Windows.Media.Matrix.Identity;

        // At 150% scaling the matrix divides by 1.5, so a work-area right edge of 2880 becomes
        // 1920.
        var topLeft = device.Transform(new Point(info.Work.Left, info.Work.Top));
        var bottomRight = device.Transform(new Point(info.Work.Right, info.Work.Bottom));
        return new Rect(topLeft, bottomRight);
    }

    /// Moves a window, in place, so that it lies wholly on its own monitor's work area,
    /// allowing it to overhang by `slack`.
    public static void KeepInside(Window window, double slack = 0)
    {
        /* A maximized or minimized window is WPF's to lay out: rewriting its rectangle here would
           unmaximize it. */
        if (window.WindowState != WindowState.Normal) return;

        // Unlike For, this asks for no default monitor, so a window on no monitor is left alone.
        var handle = new WindowInteropHelper(window).Handle;
        /* No handle yet, or the window is on no monitor: leave it where it is. */
        if (handle == IntPtr.Zero || MonitorFromWindow(handle, DefaultToNull) == IntPtr.Zero) return;

        var area = For(window);
        double width = window.ActualWidth, height = window.ActualHeight;
        // A NaN position or a zero size means the window has not been placed or laid out yet.
        if (double.IsNaN(window.Left) || double.IsNaN(window.Top) || width <= 0 || height <= 0) return;

        /* When the work area is the smaller dimension the two bounds cross and the left/top one
           wins, which pins the window to the top-left corner of a screen too small to hold it. */
        double left = Math.Max(area.Left - slack, Math.Min(window.Left, area.Right + slack - width));
        // A 1920-wide area, an 800-wide window at Left 1500 and no slack give left = max(0,
        // min(1500, 1120)) = 1120.
        double top = Math.Max(area.Top - slack, Math.Min(window.Top, area.Bottom + slack - height));
        // Shifts under half a unit are ignored, so rounding noise never moves the window.
        if (Math.Abs(left - window.Left) > 0.5) window.Left = left;
        if (Math.Abs(top - window.Top) > 0.5) window.Top = top;
    }

    [DllImport("user32.dll")] private static extern IntPtr MonitorFromWindow(IntPtr hwnd, int flags);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern bool GetMonitorInfo(IntPtr monitor, ref MonitorInfo info);

    /// <summary>
    /// The native values for "no monitor" and "nearest monitor".
    /// </summary>
    private const int DefaultToNull = 0, DefaultToNearest = 2;

    /// <summary>
    /// Field order and sizes match the native monitor-info record, which sequential layout keeps
    /// for marshalling.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct MonitorInfo
    {
        public int Size;
        public NativeRect Monitor;
        public NativeRect Work;
        public uint Flags;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct NativeRect { public int Left, Top, Right, Bottom; }
}
