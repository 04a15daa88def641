using System.Windows;

namespace PelreNix.App;

/// <summary>
/// The WPF application: shows the main window and ends when it closes (the overlay is a window of
/// its own, so the last window closing would not do).
/// </summary>
public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        new MainWindow().Show();
    }
}
