/*
 * Shows a borderless, translucent, topmost overlay over a given screen frame and lets the user
 * drag out a rectangle with the left mouse button. The constructor builds the canvas, a hidden
 * selection rectangle and a help banner. OnLoaded reads the window DPI, sizes the WPF content in
 * device-independent units and places the native window in physical pixels. Mouse up converts the
 * drag back to physical pixels and, if it is large enough, stores it in Region and closes with
 * true; Escape closes with false.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Interop;
using System.Runtime.InteropServices;
using PelreNix.Common;
using PelreNix.Core;

namespace PelreNix.App;

public sealed class ScreenRegionSelectorWindow : Window
{
    private readonly Canvas _canvas;
    private readonly Rectangle _selection;
    private readonly int _screenLeft;
    private readonly int _screenTop;
    private readonly int _frameWidth;
    private readonly int _frameHeight;
    /// <summary>
    /// Physical pixels per device-independent unit, set in OnLoaded and never below 1.
    /// </summary>
    private double _dpiScale = 1;
    private Point _anchor;
    private bool _dragging;

    /// <summary>
    /// Set only by a large enough drag; stays null otherwise.
    /// </summary>
    public RelativeRegion? Region { get; private set; }

    [DllImport("user32.dll")]
    private static extern uint GetDpiForWindow(nint hwnd);

    [DllImport("user32.dll")]
    private static extern bool SetWindowPos(
        nint hwnd,
        nint insertAfter,
        int x,
        int y,
        int width,
        int height,
        uint flags);

    /// <summary>
    /// Succeeds only when both sides exceed 1 pixel, but the outputs keep the values that were read
    /// even when that size check fails.
    /// </summary>
    public static bool TryGetWindowBounds(nint hwnd, out int left, out int top, out int width, out int height)
    {
        if (WindowFrameBounds.TryGet(hwnd, out var bounds))
        {
            left = bounds.Left;
            top = bounds.Top;
            width = bounds.Width;
            height = bounds.Height;
            return width > 1 && height > 1;
        }

        left = top = width = height = 0;
        return false;
    }

    public ScreenRegionSelectorWindow(
        int screenLeft,
        int screenTop,
        int frameWidth,
        int frameHeight)
    {
        _screenLeft = screenLeft;
        _screenTop = screenTop;
        _frameWidth = frameWidth;
        _frameHeight = frameHeight;
        _canvas = new Canvas
        {
            Background = new SolidColorBrush(Color.FromArgb(105, 3, 9, 14)),
            ClipToBounds = true
        };
        _selection = new Rectangle
        {
            Fill = new SolidColorBrush(Color.FromArgb(30, 114, 215, 194)),
            Stroke = new SolidColorBrush(Color.FromRgb(114, 215, 194)),
            StrokeThickness = 2,
            Visibility = Visibility.Collapsed,
            IsHitTestVisible = false
        };

        // Added before the banner, so the banner draws on top of it.
        _canvas.Children.Add(_selection);
        var help = new Border
        {
            Background = new SolidColorBrush(Color.FromArgb(235, 6, 10, 14)),
            BorderBrush = new SolidColorBrush(Color.FromRgb(114, 215, 194)),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(14, 9, 14, 9),
            Child = new TextBlock
            {
                Text = "Fareyle çevrilecek alanı çiz · Esc: vazgeç",
                Foreground = Brushes.White,
                FontSize = 15,
                FontWeight = FontWeights.SemiBold
            },
            IsHitTestVisible = false
        };
        Canvas.SetLeft(help, 18);
        Canvas.SetTop(help, 18);
        _canvas.Children.Add(help);

        Content = _canvas;
        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.NoResize;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        ShowInTaskbar = false;
        ShowActivated = true;
        Topmost = true;
        Cursor = Cursors.Cross;
        WindowStartupLocation = WindowStartupLocation.Manual;

        KeyDown += OnKeyDown;
        _canvas.MouseLeftButtonDown += OnMouseDown;
        _canvas.MouseMove += OnMouseMove;
        _canvas.MouseLeftButtonUp += OnMouseUp;
        Loaded += OnLoaded;
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        var hwnd = new WindowInteropHelper(this).Handle;
        // For example, 144 DPI gives 1.5, so a 1920×1080 frame becomes a 1280×720 WPF window.
        _dpiScale = Math.Max(1d, GetDpiForWindow(hwnd) / 96d);
        Width = _frameWidth / _dpiScale;
        Height = _frameHeight / _dpiScale;
        _canvas.Width = Width;
        _canvas.Height = Height;
        // The native window takes the frame rectangle in physical pixels directly, so the overlay
        // lines up with the frame whatever the DPI sizing.
        SetWindowPos(
            hwnd,
            new IntPtr(-1),
            _screenLeft,
            _screenTop,
            _frameWidth,
            _frameHeight,
            0x0060);
        Focus();
    }

    private void OnMouseDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ChangedButton != MouseButton.Left)
        {
            return;
        }

        _anchor = e.GetPosition(_canvas);
        _dragging = true;
        _selection.Visibility = Visibility.Visible;
        // Capture keeps move and up events arriving if the pointer leaves the canvas during a
        // drag.
        _canvas.CaptureMouse();
        // Starts at zero size, which hides any rectangle left by an earlier rejected drag.
        UpdateSelection(e.GetPosition(_canvas));
        e.Handled = true;
    }

    private void OnMouseMove(object sender, MouseEventArgs e)
    {
        if (_dragging)
        {
            UpdateSelection(e.GetPosition(_canvas));
        }
    }

    private void OnMouseUp(object sender, MouseButtonEventArgs e)
    {
        if (!_dragging || e.ChangedButton != MouseButton.Left)
        {
            return;
        }

        var ended = e.GetPosition(_canvas);
        UpdateSelection(ended);
        _dragging = false;
        _canvas.ReleaseMouseCapture();

        // Canvas points are in DIPs, and scaling them gives pixels relative to the frame. For
        // example, anchor (10,20) and end (50,60) at scale 1.5 give left 15, top 30, width 60 and
        // height 60.
        var left = Math.Min(_anchor.X, ended.X) * _dpiScale;
        var top = Math.Min(_anchor.Y, ended.Y) * _dpiScale;
        var width = Math.Abs(_anchor.X - ended.X) * _dpiScale;
        var height = Math.Abs(_anchor.Y - ended.Y) * _dpiScale;
        // A drag under 48×32 pixels is ignored: the window stays open and the user can drag again.
        if (width >= 48 && height >= 32)
        {
            Region = RelativeRegion.FromPixels(
                left,
                top,
                width,
                height,
                _frameWidth,
                _frameHeight);
            // Setting DialogResult closes the window, and ShowDialog then returns true.
            DialogResult = true;
        }

        e.Handled = true;
    }

    /// <summary>
    /// Taking the minimum corner and the absolute sizes lets a drag in any direction give a
    /// positive rectangle.
    /// </summary>
    private void UpdateSelection(Point current)
    {
        var left = Math.Min(_anchor.X, current.X);
        var top = Math.Min(_anchor.Y, current.Y);
        _selection.Width = Math.Abs(_anchor.X - current.X);
        _selection.Height = Math.Abs(_anchor.Y - current.Y);
        Canvas.SetLeft(_selection, left);
        Canvas.SetTop(_selection, top);
    }

    private void OnKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            Region = null;
            DialogResult = false;
        }
    }
}
