/*
 * Wraps an asynchronous delegate as a WPF command that reports itself unavailable while running,
 * shows any exception in an error message box, and becomes available again once the delegate
 * finishes or fails.
 */
using System;
using System.Threading.Tasks;

namespace PelreNix.App;

public sealed class AsyncCommand : System.Windows.Input.ICommand
{
    private readonly Func<Task> _execute;
    private bool _isExecuting;

    public AsyncCommand(Func<Task> execute)
    {
        _execute = execute;
    }

    public event EventHandler? CanExecuteChanged;
    public bool CanExecute(object? parameter) => !_isExecuting;

    public async void Execute(object? parameter)
    {
        // A second Execute during a pending await returns at once, so runs never overlap even when
        // a caller ignores CanExecute.
        if (_isExecuting)
        {
            return;
        }
        _isExecuting = true;
        CanExecuteChanged?.Invoke(this, EventArgs.Empty);
        try
        {
            await _execute();
        }
        catch (Exception ex)
        {
            System.Windows.MessageBox.Show("İşlem tamamlanamadı.\n\n" + ex.Message, "PelreNix", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
        }
        finally
        {
            _isExecuting = false;
            CanExecuteChanged?.Invoke(this, EventArgs.Empty);
        }
    }
}
