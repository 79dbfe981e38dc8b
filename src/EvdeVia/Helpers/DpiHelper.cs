using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;

namespace EvdeVia.Helpers;

/// <summary>Monitor geometry in device-independent pixels.</summary>
public static class DpiHelper
{
    private const uint MonitorDefaultToNearest = 2;

    [StructLayout(LayoutKind.Sequential)]
    private struct NativeRect { public int Left, Top, Right, Bottom; }

    [StructLayout(LayoutKind.Sequential)]
    private struct MonitorInfo { public int Size; public NativeRect Monitor, Work; public uint Flags; }

    [DllImport("user32.dll")]
    private static extern IntPtr MonitorFromWindow(IntPtr window, uint flags);

    [DllImport("user32.dll")]
    private static extern bool GetMonitorInfo(IntPtr monitor, ref MonitorInfo info);

    /// <summary>The work area of the monitor the window is on, else the primary work area.</summary>
    public static Rect GetCurrentMonitorWorkAreaDips(Window window)
    {
        var handle = new WindowInteropHelper(window).Handle;
        // GetMonitorInfo needs the size field set before the call.
        var info = new MonitorInfo { Size = Marshal.SizeOf<MonitorInfo>() };
        // A window without a handle yet, or a failed query, falls back to the primary monitor's
        // work area.
        if (handle == IntPtr.Zero || !GetMonitorInfo(MonitorFromWindow(handle, MonitorDefaultToNearest), ref info))
            return SystemParameters.WorkArea;
        // The work area comes in physical pixels. Dividing by the window's DPI scale gives DIPs,
        // e.g. 1920 px at a scale of 1.5 is 1280.
        var dpi = VisualTreeHelper.GetDpi(window);
        var work = info.Work;
        return new Rect(work.Left / dpi.DpiScaleX, work.Top / dpi.DpiScaleY,
            (work.Right - work.Left) / dpi.DpiScaleX, (work.Bottom - work.Top) / dpi.DpiScaleY);
    }
}
