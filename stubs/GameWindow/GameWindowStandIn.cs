// Stand-in for a game's window, written for PelreNix's tests. Win32 screen capture does not exist
// on Linux, so this serves the pipeline a frame the test renders, placed at a screen position of
// the test's choice, and reports whichever window state the test sets: visible, minimized, behind
// another window or closed, as GameWindowCapture does on Windows.
using PelreNix.Common;
using PelreNix.Core;

namespace PelreNix.Stubs;

public sealed class GameWindowStandIn(FrameBuffer frame, int left, int top) : IGameWindowCapture
{
    public GameWindowState State { get; set; } = GameWindowState.Visible;

    public FrameBuffer Frame { get; set; } = frame;

    public GameWindowFrame Capture(GameCandidate game)
        => State == GameWindowState.Visible ? new(State, Frame, left, top) : new(State);

    /// <summary>
    /// Bringing a minimized or hidden game to the front makes it visible; a closed one stays closed.
    /// </summary>
    public void BringToFront(GameCandidate game)
    {
        if (State != GameWindowState.Closed) State = GameWindowState.Visible;
    }
}
