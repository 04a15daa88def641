using System.Diagnostics;
using System.Runtime.InteropServices;
using PelreNix.Common;

namespace PelreNix.Core;

/// <summary>
/// What the pipeline sees of the game's window on a pass. Unavailable means the game runs but has
/// no window to read now; Background means another program's window is in front of it.
/// </summary>
public enum GameWindowState { Visible, Minimized, Background, Unavailable, Closed }

/// <summary>
/// A visible window comes with its pixels and its top-left corner in screen pixels.
/// </summary>
public sealed record GameWindowFrame(GameWindowState State, FrameBuffer? Frame = null, int Left = 0, int Top = 0);

/// <summary>
/// The pipeline's view of the game's window; GameWindowCapture is the real one on Windows.
/// </summary>
public interface IGameWindowCapture
{
    GameWindowFrame Capture(GameCandidate game);
    void BringToFront(GameCandidate game);
}

/// <summary>
/// Copies the game window's area of the screen while the game is in front. The overlay asks to be
/// left out of screen capture, so the copy holds the game alone.
/// </summary>
public sealed class GameWindowCapture : IGameWindowCapture
{
    private const int SwRestore = 9;
    private const uint SrcCopy = 0x00CC0020;

    public GameWindowFrame Capture(GameCandidate game)
    {
        if (!OperatingSystem.IsWindows() || game.ProcessId is not int pid) return new(GameWindowState.Closed);
        Process process;
        try { process = Process.GetProcessById(pid); }
        catch (ArgumentException) { return new(GameWindowState.Closed); }
        using (process)
        {
            if (process.HasExited) return new(GameWindowState.Closed);
            var hwnd = WindowHandleResolver.Find(process, null);
            if (hwnd == 0) return new(GameWindowState.Unavailable);
            if (IsIconic(hwnd)) return new(GameWindowState.Minimized);
            // A dialog of the game itself in front still counts as the game.
            GetWindowThreadProcessId(GetForegroundWindow(), out var foregroundPid);
            if (foregroundPid != (uint)pid) return new(GameWindowState.Background);
            if (!WindowFrameBounds.TryGet(hwnd, out var bounds) || bounds.Width <= 0 || bounds.Height <= 0)
                return new(GameWindowState.Unavailable);
            return new(GameWindowState.Visible, CopyScreen(bounds.Left, bounds.Top, bounds.Width, bounds.Height), bounds.Left, bounds.Top);
        }
    }

    public void BringToFront(GameCandidate game)
    {
        if (!OperatingSystem.IsWindows() || game.ProcessId is not int pid) return;
        try
        {
            using var process = Process.GetProcessById(pid);
            var hwnd = WindowHandleResolver.Find(process, null);
            if (hwnd == 0) return;
            if (IsIconic(hwnd)) ShowWindow(hwnd, SwRestore);
            SetForegroundWindow(hwnd);
        }
        catch (ArgumentException) { }
    }

    /// <summary>
    /// BitBlt into a top-down 32-bit DIB, whose rows are the FrameBuffer's B, G, R, A layout.
    /// </summary>
    private static FrameBuffer CopyScreen(int left, int top, int width, int height)
    {
        var screen = GetDC(0);
        var memory = CreateCompatibleDC(screen);
        var header = new BitmapInfoHeader
        {
            Size = Marshal.SizeOf<BitmapInfoHeader>(), Width = width, Height = -height, Planes = 1, BitCount = 32
        };
        var bitmap = CreateDIBSection(screen, ref header, 0, out var bits, 0, 0);
        try
        {
            var previous = SelectObject(memory, bitmap);
            BitBlt(memory, 0, 0, width, height, screen, left, top, SrcCopy);
            SelectObject(memory, previous);
            var frame = new FrameBuffer(width, height);
            Marshal.Copy(bits, frame.Pixels, 0, frame.Pixels.Length);
            return frame;
        }
        finally
        {
            DeleteObject(bitmap);
            DeleteDC(memory);
            ReleaseDC(0, screen);
        }
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct BitmapInfoHeader
    {
        public int Size, Width, Height;
        public short Planes, BitCount;
        public int Compression, SizeImage, XPelsPerMeter, YPelsPerMeter, ClrUsed, ClrImportant;
    }

    [DllImport("user32.dll")] private static extern nint GetForegroundWindow();
    [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(nint hwnd, out uint processId);
    [DllImport("user32.dll")] private static extern bool IsIconic(nint hwnd);
    [DllImport("user32.dll")] private static extern bool ShowWindow(nint hwnd, int command);
    [DllImport("user32.dll")] private static extern bool SetForegroundWindow(nint hwnd);
    [DllImport("user32.dll")] private static extern nint GetDC(nint hwnd);
    [DllImport("user32.dll")] private static extern int ReleaseDC(nint hwnd, nint dc);
    [DllImport("gdi32.dll")] private static extern nint CreateCompatibleDC(nint dc);
    [DllImport("gdi32.dll")] private static extern nint CreateDIBSection(nint dc, ref BitmapInfoHeader header, uint usage, out nint bits, nint section, uint offset);
    [DllImport("gdi32.dll")] private static extern nint SelectObject(nint dc, nint gdiObject);
    [DllImport("gdi32.dll")] private static extern bool BitBlt(nint dest, int x, int y, int width, int height, nint source, int sourceX, int sourceY, uint rop);
    [DllImport("gdi32.dll")] private static extern bool DeleteObject(nint gdiObject);
    [DllImport("gdi32.dll")] private static extern bool DeleteDC(nint dc);
}
