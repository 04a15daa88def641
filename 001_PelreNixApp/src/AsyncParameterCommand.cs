/*
 * Adapts an asynchronous delegate taking the command parameter to a WPF command that blocks
 * re-entry while running, shows failures in an error message box and re-enables itself afterwards.
 */
using System;
using System.Threading.Tasks;

namespace PelreNix.App;

public sealed class AsyncParameterCommand : System.Windows.Input.ICommand
{
    private readonly Func<object?, Task> _execute;
    private bool _isExecuting;

    public AsyncParameterCommand(Func<object?, Task> execute)
    {
        _execute = execute;
    }

    public event EventHandler? CanExecuteChanged;
    public bool CanExecute(object? parameter) => !_isExecuting;

    public async void Execute(object? parameter)
    {
        // Refuses a second call while the first await is pending, even if the caller skipped
        // CanExecute.
        if (_isExecuting)
        {
            return;
        }
        _isExecuting = true;
        CanExecuteChanged?.Invoke(this, EventArgs.Empty);
        try
        {
            await _execute(parameter);
        }
        catch (Exception ex)
        {
            System.Windows.MessageBox.Show("İşlem tamamlanamadı.\n\n" + ex.Message, "PelreNix", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
        }
        finally
        {
            // Runs after success or a caught exception, so the command never stays disabled.
            _isExecuting = false;
            CanExecuteChanged?.Invoke(this, EventArgs.Empty);
        }
    }
}
