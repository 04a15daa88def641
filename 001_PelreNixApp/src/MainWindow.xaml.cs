using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using PelreNix.Common;

namespace PelreNix.App;

/// <summary>
/// The main window over one MainViewModel. It gives the view model what only a window has: the
/// DeepL key from a PasswordBox, global hotkeys on its handle, the overlay's click selections, and
/// a shutdown that runs to its end before the window closes.
/// </summary>
public partial class MainWindow : Window
{
    private const int WmHotkey = 0x0312;
    /// <summary>
    /// Win32 RegisterHotKey flags and virtual keys for the fixed Ctrl+Alt feature hotkeys.
    /// </summary>
    private const uint ModCtrlAlt = 0x0002 | 0x0001;
    private const int ToggleId = 1, SpeechId = 2, RegionId = 3, IgnoreId = 4, ReportId = 5, RestoreId = 6;
    private readonly MainViewModel _viewModel;
    private IntPtr _handle;
    private bool _shutdownStarted;
    private bool _shutdownFinished;

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool RegisterHotKey(IntPtr hWnd, int id, uint fsModifiers, uint vk);

    [DllImport("user32.dll")]
    private static extern bool UnregisterHotKey(IntPtr hWnd, int id);

    public MainWindow()
    {
        InitializeComponent();
        // Created after this window, so this one and not the overlay's window becomes the
        // application's MainWindow, which the view model minimizes and restores.
        _viewModel = new MainViewModel();
        _viewModel.HotkeyRegistrationRequested += RegisterToggleHotkey;
        _viewModel.IgnoreTextSelected += _viewModel.IgnoreSelectedOverlayText;
        _viewModel.CorrectionTextSelected += _viewModel.CorrectSelectedOverlayText;
        DataContext = _viewModel;
    }

    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);
        _handle = new WindowInteropHelper(this).Handle;
        HwndSource.FromHwnd(_handle).AddHook(OnWindowMessage);
        _viewModel.SetSpeechHotkeyAvailable(RegisterHotKey(_handle, SpeechId, ModCtrlAlt, 0x44));
        _viewModel.SetFeatureHotkeyStatus(
            RegisterHotKey(_handle, RegionId, ModCtrlAlt, 0x46),
            RegisterHotKey(_handle, IgnoreId, ModCtrlAlt, 0x58),
            RegisterHotKey(_handle, ReportId, ModCtrlAlt, 0x52),
            RegisterHotKey(_handle, RestoreId, ModCtrlAlt, 0x57));
        // A request raised before the handle existed, or before this window subscribed, is asked
        // for again now.
        _viewModel.RequestHotkeyRegistration();
    }

    private void RegisterToggleHotkey(uint modifiers, uint key)
    {
        if (_handle == IntPtr.Zero) return;
        UnregisterHotKey(_handle, ToggleId);
        _viewModel.SetHotkeyAvailable(RegisterHotKey(_handle, ToggleId, modifiers, key));
    }

    private IntPtr OnWindowMessage(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        if (msg != WmHotkey) return IntPtr.Zero;
        handled = true;
        switch (wParam.ToInt32())
        {
            case ToggleId: _viewModel.ToggleCommand.Execute(null); break;
            case SpeechId: _viewModel.ToggleSpeechReading(); break;
            case RegionId: _viewModel.SelectRegionCommand.Execute(null); break;
            case IgnoreId: _viewModel.BeginIgnoreSelection(); break;
            case ReportId: _viewModel.ReportWrongTranslationCommand.Execute(null); break;
            case RestoreId: WindowState = WindowState.Normal; Activate(); break;
            default: handled = false; break;
        }
        return IntPtr.Zero;
    }

    private void OnSaveDeepLApiKey(object sender, RoutedEventArgs e)
    {
        _viewModel.SaveDeepLApiKey(DeepLKey.Password, _viewModel.DeepLDeveloperFreePlanConfirmed);
        DeepLKey.Clear();
    }

    private void OnRemoveDeepLApiKey(object sender, RoutedEventArgs e) => _viewModel.RemoveDeepLApiKey();

    /// <summary>
    /// Only a region the user picks is passed on. Removing or replacing the selected region in
    /// ScanRegions clears the box's selection, and the view model moves the speech region itself.
    /// </summary>
    private void OnSpeechRegionChosen(object sender, SelectionChangedEventArgs e)
    {
        if (e.AddedItems.Count > 0 && e.AddedItems[0] is ScanRegion region)
            _viewModel.SelectedSpeechRegionId = region.Id;
    }

    /// <summary>
    /// The first close waits for the view model's shutdown; the window closes once it has ended.
    /// </summary>
    protected override async void OnClosing(CancelEventArgs e)
    {
        base.OnClosing(e);
        if (_shutdownFinished) return;
        e.Cancel = true;
        if (_shutdownStarted) return;
        _shutdownStarted = true;
        try
        {
            await _viewModel.ShutdownAsync();
        }
        finally
        {
            foreach (var id in new[] { ToggleId, SpeechId, RegionId, IgnoreId, ReportId, RestoreId })
                UnregisterHotKey(_handle, id);
            _shutdownFinished = true;
            // Posted, because a shutdown that finished without waiting is still inside Closing,
            // where Close may not be called.
            _ = Dispatcher.InvokeAsync(Close);
        }
    }
}
