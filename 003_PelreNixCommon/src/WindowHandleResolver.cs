using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text;

namespace PelreNix.Common;

/// <summary>
/// Finds a process's main top-level window.
/// </summary>
[SupportedOSPlatform("windows")]
public static class WindowHandleResolver
{
    private const uint GwOwner = 4;

    private delegate bool EnumWindowsProc(nint hwnd, nint lParam);

    [DllImport("user32.dll")]
    private static extern bool EnumWindows(EnumWindowsProc callback, nint lParam);

    [DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(nint hwnd, out uint processId);

    [DllImport("user32.dll")]
    private static extern bool IsWindowVisible(nint hwnd);

    [DllImport("user32.dll")]
    private static extern nint GetWindow(nint hwnd, uint command);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetWindowText(nint hwnd, StringBuilder text, int maxCount);

    /// <summary>
    /// The candidates are the process's visible top-level windows that no other window owns. A
    /// window whose title contains titleHint wins; after that the largest, since a game often keeps
    /// a small splash or launcher window beside its main one. Zero when there is none.
    /// </summary>
    public static nint Find(Process process, string? titleHint)
    {
        var windows = new List<nint>();
        EnumWindows((hwnd, _) =>
        {
            if (GetWindowThreadProcessId(hwnd, out var pid) != 0 && pid == (uint)process.Id
                && IsWindowVisible(hwnd) && GetWindow(hwnd, GwOwner) == 0)
                windows.Add(hwnd);
            return true;
        }, 0);
        return windows
            .OrderByDescending(hwnd => !string.IsNullOrEmpty(titleHint)
                && Title(hwnd).Contains(titleHint, StringComparison.OrdinalIgnoreCase))
            .ThenByDescending(hwnd => WindowFrameBounds.TryGet(hwnd, out var b) ? (long)b.Width * b.Height : 0)
            .FirstOrDefault();
    }

    private static string Title(nint hwnd)
    {
        var text = new StringBuilder(512);
        GetWindowText(hwnd, text, text.Capacity);
        return text.ToString();
    }
}
