using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace PelreNix.Common;

/// <summary>
/// A window's frame in screen pixels. DWM's extended frame bounds leave out the invisible resize
/// borders that GetWindowRect counts on Windows 10 and later; GetWindowRect is the fallback.
/// </summary>
[SupportedOSPlatform("windows")]
public readonly record struct WindowFrameBounds(int Left, int Top, int Width, int Height)
{
    private const int DwmwaExtendedFrameBounds = 9;

    [StructLayout(LayoutKind.Sequential)]
    private struct Rect
    {
        public int Left, Top, Right, Bottom;
    }

    [DllImport("dwmapi.dll")]
    private static extern int DwmGetWindowAttribute(nint hwnd, int attribute, out Rect value, int size);

    [DllImport("user32.dll")]
    private static extern bool GetWindowRect(nint hwnd, out Rect rect);

    [DllImport("user32.dll")]
    private static extern bool IsIconic(nint hwnd);

    /// <summary>
    /// Fails for a minimized window, whose rectangle is parked off screen, and when neither call
    /// can read the window.
    /// </summary>
    public static bool TryGet(nint hwnd, out WindowFrameBounds bounds)
    {
        bounds = default;
        if (hwnd == 0 || IsIconic(hwnd)) return false;
        if (DwmGetWindowAttribute(hwnd, DwmwaExtendedFrameBounds, out var rect, Marshal.SizeOf<Rect>()) != 0
            && !GetWindowRect(hwnd, out rect)) return false;
        bounds = new WindowFrameBounds(rect.Left, rect.Top, rect.Right - rect.Left, rect.Bottom - rect.Top);
        return true;
    }
}
