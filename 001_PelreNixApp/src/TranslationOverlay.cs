/*
 * Draws translated subtitle cards on a borderless, transparent, always-on-top WPF window that
 * covers the whole virtual screen and is excluded from screen capture. Callers pass lines whose
 * X/Y are in physical screen pixels. ShowLines converts them to canvas positions and either moves
 * the existing cards or rebuilds them all. ShowStatus replaces the cards with a single message
 * card. BeginIgnoreSelection and BeginCorrectionSelection temporarily turn off click-through and
 * make the cards clickable. A click ends the selection and raises the matching event. A 500 ms
 * timer keeps the window topmost while it is visible.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Linq;
using System.Windows.Threading;
using PelreNix.Core;

namespace PelreNix.App;

public sealed class TranslationOverlay
{
    /// <summary>
    /// The window is built once in the constructor, and its handle exists only after
    /// SourceInitialized. Every Win32 helper therefore checks or tolerates a zero handle.
    /// </summary>
    private readonly Window _window;
    private readonly Canvas _panel = new() { IsHitTestVisible = false };
    private readonly DispatcherTimer _fullscreenKeepAlive = new(DispatcherPriority.Background)
    {
        Interval = TimeSpan.FromMilliseconds(500)
    };
    /// <summary>
    /// Cards in the same order as _currentLines. The fast path in ShowLines moves card i to line i,
    /// so this list must match the last rebuilt list one to one.
    /// </summary>
    private readonly List<Border> _renderedLineCards = [];
    private Border? _statusCard;
    /// <summary>
    /// Key describing the text and sizes of the cards currently drawn. Setting it to null forces
    /// the next ShowLines call to rebuild the cards instead of just moving them.
    /// </summary>
    private string? _renderedLinesSignature;
    /// <summary>
    /// Physical pixels per device-independent unit, never below 1. For example, at 144 DPI it is
    /// 1.5.
    /// </summary>
    private double _dpiScale = 1;
    private SelectionMode _selectionMode;
    private string _selectionInstruction = "";
    /// <summary>
    /// Kept so that DPI, accessibility or selection changes can redraw the latest lines without the
    /// caller passing them again.
    /// </summary>
    private IReadOnlyList<OverlayText> _currentLines = [];
    private double _textScale = 1.0;
    private bool _highContrast;

    private const uint WdaExcludeFromCapture = 0x00000011;

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern int GetWindowLong(IntPtr hWnd, int nIndex);

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern int SetWindowLong(IntPtr hWnd, int nIndex, int dwNewLong);

    [System.Runtime.InteropServices.DllImport("user32.dll", SetLastError = true)]
    private static extern bool SetWindowDisplayAffinity(IntPtr hWnd, uint dwAffinity);

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern bool SetWindowPos(IntPtr hWnd, IntPtr hWndInsertAfter, int x, int y, int cx, int cy, uint flags);

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern int GetSystemMetrics(int nIndex);

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern uint GetDpiForWindow(IntPtr hwnd);

    /// <summary>
    /// Whether Windows accepted the request to exclude the overlay from screen
    /// capture; null until that request has been made.
    /// </summary>
    public bool? CaptureExclusionRequestSucceeded { get; private set; }

    /// <summary>
    /// The SetWindowDisplayAffinity GetLastWin32Error value from the single
    /// exclusion request; null when that request succeeded or is still in progress.
    /// </summary>
    public int? CaptureExclusionLastError { get; private set; }

    /// <summary>
    /// Raised when the user clicks a visible translated subtitle (used by the
    /// “hariç tut” / exclude setting).
    /// </summary>
    public event Action<OverlayText>? IgnoreTextSelected;

    /// <summary>
    /// Raised when the user points out a translated subtitle that should be fixed.
    /// </summary>
    public event Action<OverlayText>? CorrectionTextSelected;

    /// <summary>
    /// Raised when a selection mode is exited, so callers can clear their own
    /// “selection in progress” flags (e.g. forgetting any pending ignore request).
    /// </summary>
    public event Action? SelectionEnded;

    public TranslationOverlay()
    {
        _fullscreenKeepAlive.Tick += (_, _) => KeepAboveFullscreenWindow();

        _window = new Window
        {
            AllowsTransparency = true,
            Background = Brushes.Transparent,
            WindowStyle = WindowStyle.None,
            ResizeMode = ResizeMode.NoResize,
            ShowActivated = false,
            ShowInTaskbar = false,
            Topmost = true,
            IsHitTestVisible = false,
            Content = _panel
        };

        // When DPI changes, the new scale invalidates every DIP size. The redraw is posted at
        // Loaded priority, so it runs after WPF has applied the DPI change, and it is skipped if
        // the window was hidden in the meantime.
        _window.DpiChanged += (_, args) =>
        {
            _dpiScale = Math.Max(1.0, args.NewDpi.DpiScaleX);
            _renderedLinesSignature = null;
            if (_window.IsVisible)
            {
                _window.Dispatcher.BeginInvoke(DispatcherPriority.Loaded, () =>
                {
                    if (!_window.IsVisible)
                    {
                        return;
                    }

                    RaiseAboveFullscreenWindow();
                    if (_currentLines.Count > 0)
                    {
                        ShowLines(_currentLines);
                    }
                });
            }
        };

        _window.SourceInitialized += (_, _) =>
        {
            var hwnd = new WindowInteropHelper(_window).Handle;
            // Index -20 is the extended style. Adding these bits makes mouse input pass through
            // and keeps the overlay from taking focus. SetClickThrough later toggles only the 0x20
            // bit.
            var exStyle = GetWindowLong(hwnd, -20);
            SetWindowLong(hwnd, -20, exStyle | 0x20 | 0x00080000 | 0x08000000); // TRANSPARENT|LAYERED|NOACTIVATE
            // The result is recorded once in the public properties, and the error code is read
            // right after the failed call so no later call can overwrite it.
            var excluded = SetWindowDisplayAffinity(hwnd, WdaExcludeFromCapture);
            CaptureExclusionRequestSucceeded = excluded;
            CaptureExclusionLastError = excluded ? null : Marshal.GetLastWin32Error();
        };
    }

    public void Show()
    {
        // Show is safe to call repeatedly. It shows the window only once, but it always
        // re-stretches the window over all monitors and re-reads the DPI.
        if (!_window.IsVisible)
        {
            _window.Show();
        }

        var hwnd = new WindowInteropHelper(_window).Handle;
        SetWindowPos(
            hwnd,
            new IntPtr(-1), // HWND_TOPMOST
            GetSystemMetrics(76), // SM_XVIRTUALSCREEN
            GetSystemMetrics(77), // SM_YVIRTUALSCREEN
            GetSystemMetrics(78), // SM_CXVIRTUALSCREEN
            GetSystemMetrics(79), // SM_CYVIRTUALSCREEN
            0x0010 | 0x0020 | 0x0040); // SWP_NOACTIVATE | SWP_FRAMECHANGED | SWP_SHOWWINDOW

        // The per-window DPI is divided by the 96 DPI baseline. For example, 120 gives 1.25, and
        // 96 or less gives 1.
        _dpiScale = Math.Max(1.0, GetDpiForWindow(hwnd) / 96.0);
        _renderedLinesSignature = null;
        if (_currentLines.Count > 0)
        {
            ShowLines(_currentLines);
        }

        if (!_fullscreenKeepAlive.IsEnabled)
        {
            _fullscreenKeepAlive.Start();
        }
    }

    public void ConfigureAccessibility(double textScale, bool highContrast)
    {
        // NaN or infinite values fall back to 1.0. Other values are clamped, so 2.0 becomes 1.6
        // and 0.5 becomes 0.85.
        _textScale = double.IsFinite(textScale)
            ? Math.Clamp(textScale, 0.85, 1.6)
            : 1.0;
        _highContrast = highContrast;
        _renderedLinesSignature = null;
        if (_window.IsVisible && _currentLines.Count > 0)
        {
            ShowLines(_currentLines);
        }
    }

    public void ShowStatus(string text)
    {
        // The left edge sits 220 px left of the primary screen's horizontal center, but never
        // closer than 16 px to the edge. On a 1920 px screen that is 740 px, which is about 493
        // DIP at a scale of 1.5.
        var statusLeft = ToDip(Math.Max(16, GetSystemMetrics(78) / 2.0 - 220));
        // If the same status text is already the only child, the card is reused. At most its left
        // position is corrected after a DPI or resolution change, which avoids rebuilding and
        // flicker.
        if (_statusCard is not null &&
            _panel.Children.Count == 1 &&
            ReferenceEquals(_panel.Children[0], _statusCard) &&
            string.Equals(_statusCard.Tag as string, text, StringComparison.Ordinal))
        {
            if (!Canvas.GetLeft(_statusCard).Equals(statusLeft))
            {
                RaiseAboveFullscreenWindow();
                Canvas.SetLeft(_statusCard, statusLeft);
            }
            return;
        }

        RaiseAboveFullscreenWindow();

        // A status message replaces any subtitle cards. The signature is cleared so the next
        // ShowLines call has to rebuild instead of moving cards that were just removed.
        _renderedLinesSignature = null;
        _panel.Children.Clear();
        _renderedLineCards.Clear();
        _statusCard = new Border
        {
            Tag = text,
            Background = new SolidColorBrush(Color.FromArgb(215, 6, 10, 14)),
            CornerRadius = new CornerRadius(9),
            Padding = new Thickness(16, 10, 16, 10),
            Child = new TextBlock
            {
                Text = text,
                Foreground = Brushes.White,
                FontSize = 16,
                FontWeight = FontWeights.SemiBold
            }
        };
        Canvas.SetLeft(_statusCard, statusLeft);
        Canvas.SetTop(_statusCard, ToDip(40));
        _panel.Children.Add(_statusCard);
    }

    public void ShowLines(IReadOnlyList<OverlayText> lines)
    {
        _currentLines = lines;

        var screenWidth = GetSystemMetrics(78);
        var screenHeight = GetSystemMetrics(79);
        var virtualLeft = GetSystemMetrics(76);
        var virtualTop = GetSystemMetrics(77);

        // The signature covers text, region and sizes but not the X/Y position. Lines that only
        // moved therefore produce the same key and take the position-only path below.
        var renderedLinesSignature = string.Join("\n", lines.Select(line =>
        {
            double left = Math.Clamp(line.X - virtualLeft, 0, Math.Max(0, screenWidth - 1));
            double top = Math.Clamp(line.Y - virtualTop, 0, Math.Max(0, screenHeight - 1));
            var maxWidth = Math.Min(720, Math.Max(1, screenWidth - left - 2));
            var maxHeight = Math.Min(420, Math.Max(1, screenHeight - top));
            return $"{line.Text}\u001F{line.SourceText}\u001F{line.RegionId}\u001F{line.RegionName}\u001F{line.Width / 4}:{line.Height / 4}:{maxWidth / 4}:{maxHeight / 4}";
        }));
        // While a selection is active, the instruction card is an extra child. The child count
        // must match too, because ShowStatus or HideLines may have changed the panel without going
        // through a rebuild.
        var expectedChildren = lines.Count + (_selectionMode != SelectionMode.None ? 1 : 0);
        if (_renderedLinesSignature == renderedLinesSignature &&
            _panel.Children.Count == expectedChildren &&
            _renderedLineCards.Count == lines.Count)
        {
            // Motion-only OCR/render refreshes can keep the same original text, wrapping,
            // size, font, background and border. Updating Canvas positions is sufficient
            // and avoids flickering or rebuilding the full-screen subtitle tree every frame.
            for (var i = 0; i < lines.Count; i++)
            {
                // The position is clamped to the virtual screen exactly as in the rebuild path, so
                // a card never ends up partly or fully off screen.
                var left = ToDip(Math.Clamp(lines[i].X - virtualLeft, 0, Math.Max(0, screenWidth - 1)));
                var top = ToDip(Math.Clamp(lines[i].Y - virtualTop, 0, Math.Max(0, screenHeight - 1)));
                if (!Canvas.GetLeft(_renderedLineCards[i]).Equals(left))
                {
                    Canvas.SetLeft(_renderedLineCards[i], left);
                }
                if (!Canvas.GetTop(_renderedLineCards[i]).Equals(top))
                {
                    Canvas.SetTop(_renderedLineCards[i], top);
                }
            }
            return;
        }

        // The rebuild path discards all cards, including any status card, and creates one card per
        // line. Any selection click handlers are attached again on the new cards.
        _renderedLinesSignature = renderedLinesSignature;
        RaiseAboveFullscreenWindow();
        _panel.Children.Clear();
        _renderedLineCards.Clear();
        _statusCard = null;
        for (var lineIndex = 0; lineIndex < lines.Count; lineIndex++)
        {
            var cardIndex = lineIndex;
            var line = lines[lineIndex];
            double left = Math.Clamp(line.X - virtualLeft, 0, Math.Max(0, screenWidth - 1));
            double top = Math.Clamp(line.Y - virtualTop, 0, Math.Max(0, screenHeight - 1));
            // The room left to the right of and below the card, in pixels. For example, at left
            // 1500 on a 1920 px screen the width ceiling is 418 px, and it is never below 1.
            var horizontalMeasureCeiling = Math.Max(1, screenWidth - left - 2);
            var verticalMeasureCeiling = Math.Max(1, screenHeight - top);

            // Never give the TextBlock a wrapping width far beyond a subtitle-like
            // measurement.
            var measureMaxWidth = Math.Min(horizontalMeasureCeiling, 720);
            // Long text gets a fixed font size: 15 px above 220 characters and 16 px above 110.
            // Otherwise the size follows the source line height. For example, height 24 gives 24 ×
            // 0.72 = 17.28 px, and with a text scale of 1.2 that becomes 20.7 px.
            var lineFontSize =
                (line.Text.Length > 220 ? 15.0 : line.Text.Length > 110 ? 16.0 : Math.Clamp(line.Height * 0.72, 15, 20)) *
                _textScale;
            var fontSize = ToDip(lineFontSize);
            var maxHeight = ToDip(Math.Min(420, verticalMeasureCeiling));
            var text = new TextBlock
            {
                Text = line.Text,
                Foreground = new SolidColorBrush(Color.FromRgb(246, 248, 255)),
                FontFamily = new FontFamily("Segoe UI"),
                FontSize = fontSize,
                FontWeight = FontWeights.Bold,
                TextWrapping = TextWrapping.NoWrap,
                TextAlignment = TextAlignment.Left,
                LineHeight = fontSize * 1.12,
                Effect = new System.Windows.Media.Effects.DropShadowEffect
                {
                    Color = Colors.Black,
                    BlurRadius = 2,
                    ShadowDepth = 1,
                    Opacity = 0.95
                }
            };
            TextOptions.SetTextFormattingMode(text, TextFormattingMode.Display);
            TextOptions.SetTextRenderingMode(text, TextRenderingMode.Grayscale);
            // The text is measured first without wrapping and without limits, to learn its natural
            // single-line width for fitting the card.
            text.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            var measureCeiling = ToDip(measureMaxWidth);
            var subtitleMinimum = ToDip(48);
            var minimumMeasure = Math.Min(subtitleMinimum, measureCeiling);
            // Text longer than 120 characters uses the source width plus 8, but at least 500 px.
            // Shorter text uses its natural width plus padding. The result is then clamped between
            // 48 DIP and the ceiling. For example, a natural width of 600 DIP with a 418 px
            // ceiling at scale 1 becomes 418.
            var fittedWidth = line.Text.Length > 120
                ? ToDip(Math.Max(line.Width + 8, 500))
                : text.DesiredSize.Width + ToDip(8) + 1.2;
            var measureWidthUsed = Math.Clamp(
                fittedWidth,
                minimumMeasure,
                measureCeiling);

            // The card must use the same constrained measurement as the actual TextBlock,
            // so the text only starts wrapping once its unconstrained width is known.
            text.TextWrapping = TextWrapping.Wrap;
            // Clip any wrapped text that exceeds this logical coordinate's vertical
            // area so unrelated screen pixels below the overlay card remain untouched.
            var scrollViewer = new ScrollViewer
            {
                Content = text,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                MaxHeight = Math.Max(ToDip(12), maxHeight - ToDip(4)),
                CanContentScroll = true
            };
            // The height is in pixels. It is at least 22, or the source height plus 4, but never
            // more than the room below the card. It is converted to DIP for MinHeight.
            var cardHeight = Math.Min(verticalMeasureCeiling, Math.Max(22, line.Height + 4));
            var card = new Border
            {
                Background = new SolidColorBrush(Color.FromArgb(_highContrast ? (byte)252 : (byte)238, 8, 11, 17)),
                BorderBrush = new SolidColorBrush(Color.FromArgb(_highContrast ? (byte)245 : (byte)90, 235, 245, 255)),
                BorderThickness = new Thickness(_highContrast ? 1.4 : 0.6),
                CornerRadius = new CornerRadius(4),
                Padding = new Thickness(ToDip(4), 0, ToDip(4), 0),
                Width = measureWidthUsed,
                MinHeight = ToDip(cardHeight),
                MaxHeight = maxHeight,
                ClipToBounds = true,
                Child = scrollViewer
            };
            if (_selectionMode != SelectionMode.None)
            {
                card.Cursor = System.Windows.Input.Cursors.Hand;
                card.ToolTip = _selectionMode == SelectionMode.Ignore
                    ? "Bu yazıyı bir daha çevirme"
                    : "Bu çeviriyi düzelt";
                // The handler is marked handled so the click goes no further. The mode is copied
                // first because EndSelection resets it to None and rebuilds the cards.
                card.MouseLeftButtonDown += (_, args) =>
                {
                    args.Handled = true;
                    var selectionMode = _selectionMode;
                    // The fast path can swap in newer lines while keeping this card. The current
                    // line at the same index is therefore preferred, and the captured line is used
                    // only if the list has shrunk.
                    var selectedLine = cardIndex < _currentLines.Count
                        ? _currentLines[cardIndex]
                        : line;
                    EndSelection();
                    if (selectionMode == SelectionMode.Ignore)
                    {
                        IgnoreTextSelected?.Invoke(selectedLine);
                    }
                    else if (selectionMode == SelectionMode.Correct)
                    {
                        CorrectionTextSelected?.Invoke(selectedLine);
                    }
                };
            }
            Canvas.SetLeft(card, ToDip(left));
            Canvas.SetTop(card, ToDip(top));
            _panel.Children.Add(card);
            _renderedLineCards.Add(card);
        }

        // The instruction card is added after all line cards. This makes the child count equal
        // lines.Count + 1, which the fast path expects.
        if (_selectionMode != SelectionMode.None)
        {
            AddSelectionInstruction();
        }
    }

    public void BeginIgnoreSelection()
    {
        BeginSelection(
            SelectionMode.Ignore,
            "Hariç tutulacak çeviri kartına tıkla · Ctrl+Alt+X: iptal");
    }

    public void BeginCorrectionSelection()
    {
        BeginSelection(
            SelectionMode.Correct,
            "Düzeltilecek çeviri kartına tıkla · Ctrl+Alt+R: iptal");
    }

    private void BeginSelection(SelectionMode mode, string instruction)
    {
        // The mode must be set before ShowLines runs, because the rebuild reads it to attach click
        // handlers and add the instruction card. Hit testing and click-through are enabled
        // together, since the window receives clicks only when both are on.
        _selectionMode = mode;
        _selectionInstruction = instruction;
        _panel.IsHitTestVisible = true;
        _window.IsHitTestVisible = true;
        SetClickThrough(enabled: false);
        _renderedLinesSignature = null;
        ShowLines(_currentLines);
    }

    public void EndIgnoreSelection()
    {
        EndSelection();
    }

    private void EndSelection()
    {
        // Returning early when no selection is active makes repeated calls harmless and ensures
        // SelectionEnded fires only once per selection.
        if (_selectionMode == SelectionMode.None)
        {
            return;
        }

        _selectionMode = SelectionMode.None;
        _selectionInstruction = "";
        _panel.IsHitTestVisible = false;
        _window.IsHitTestVisible = false;
        SetClickThrough(enabled: true);
        _renderedLinesSignature = null;
        // The cards are rebuilt without click handlers before SelectionEnded is raised. Handlers
        // of that event therefore see an overlay that is already back to click-through.
        ShowLines(_currentLines);
        SelectionEnded?.Invoke();
    }

    private void AddSelectionInstruction()
    {
        // Any earlier instruction card is removed first, so at most one exists and the child count
        // stays as ShowLines expects.
        var existing = _panel.Children
            .OfType<Border>()
            .FirstOrDefault(border => Equals(border.Tag, "ignore-instruction"));
        if (existing is not null)
        {
            _panel.Children.Remove(existing);
        }

        var card = new Border
        {
            Tag = "ignore-instruction",
            Background = new SolidColorBrush(Color.FromArgb(235, 6, 10, 14)),
            BorderBrush = new SolidColorBrush(Color.FromRgb(114, 215, 194)),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(7),
            Padding = new Thickness(10, 6, 10, 6),
            IsHitTestVisible = false,
            Child = new TextBlock
            {
                Text = _selectionInstruction,
                Foreground = Brushes.White,
                FontSize = ToDip(14),
                FontWeight = FontWeights.SemiBold
            }
        };
        // The card is centered on the primary screen's width, 190 px left of the middle and at
        // least 12 px from the edge.
        Canvas.SetLeft(card, ToDip(Math.Max(12, GetSystemMetrics(78) / 2.0 - 190)));
        Canvas.SetTop(card, ToDip(12));
        _panel.Children.Add(card);
    }

    private void SetClickThrough(bool enabled)
    {
        var hwnd = new WindowInteropHelper(_window).Handle;
        // Before the window has a handle there is no style to change. The constructor's
        // SourceInitialized handler sets click-through itself.
        if (hwnd == IntPtr.Zero)
        {
            return;
        }

        var current = GetWindowLong(hwnd, -20);
        var updated = enabled ? current | 0x20 : current & ~0x20;
        SetWindowLong(hwnd, -20, updated);
    }

    public void HideLines()
    {
        // EndIgnoreSelection may redraw the old lines first, and the clearing below then removes
        // them. Clearing the signature and both collections means the next ShowLines call always
        // rebuilds.
        EndIgnoreSelection();
        _currentLines = [];
        _renderedLinesSignature = null;
        _renderedLineCards.Clear();
        _panel.Children.Clear();
    }

    public void Close()
    {
        _fullscreenKeepAlive.Stop();
        // A hidden overlay still has its window handle, so it is closed too.
        if (new WindowInteropHelper(_window).Handle != IntPtr.Zero)
        {
            _window.Close();
        }
    }

    public void Hide()
    {
        _fullscreenKeepAlive.Stop();
        // Ending the selection here and again inside HideLines is harmless, because the second
        // call returns at once.
        EndIgnoreSelection();
        HideLines();
        if (_window.IsVisible)
        {
            _window.Hide();
        }
    }

    /// <summary>
    /// Runs on the timer. It only re-asserts the topmost position, without moving, resizing or
    /// activating, so a fullscreen window that raised itself does not stay on top of the overlay.
    /// </summary>
    private void KeepAboveFullscreenWindow()
    {
        if (!_window.IsVisible)
        {
            return;
        }

        var hwnd = new WindowInteropHelper(_window).Handle;
        if (hwnd == IntPtr.Zero)
        {
            return;
        }

        SetWindowPos(
            hwnd,
            new IntPtr(-1), // HWND_TOPMOST
            0,
            0,
            0,
            0,
            0x0001 | 0x0002 | 0x0010 | 0x0040 | 0x0200); // NOSIZE | NOMOVE | NOACTIVATE | SHOWWINDOW | NOOWNERZORDER
    }

    /// <summary>
    /// Unlike the timer path, this also re-stretches the window over the virtual screen. It is
    /// called before drawing new content, so the content appears on top and the window covers all
    /// monitors.
    /// </summary>
    private void RaiseAboveFullscreenWindow()
    {
        var hwnd = new WindowInteropHelper(_window).Handle;
        if (hwnd == IntPtr.Zero)
        {
            return;
        }

        SetWindowPos(
            hwnd,
            new IntPtr(-1), // HWND_TOPMOST
            GetSystemMetrics(76),
            GetSystemMetrics(77),
            GetSystemMetrics(78),
            GetSystemMetrics(79),
            0x0010 | 0x0020 | 0x0040); // SWP_NOACTIVATE | SWP_FRAMECHANGED | SWP_SHOWWINDOW
    }

    /// <summary>
    /// Divides by the DPI scale so that a value in physical pixels lands on the same physical
    /// pixels after WPF scales it. For example, 300 px at a scale of 1.5 becomes 200 DIP.
    /// </summary>
    private double ToDip(double pixels) => pixels / _dpiScale;

    private enum SelectionMode
    {
        None,
        Ignore,
        Correct
    }
}
