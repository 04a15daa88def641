/*
 * Adapts a synchronous delegate to an always-executable ICommand; handlers added to
 * CanExecuteChanged are discarded because availability never changes.
 */
using System;
using System.Windows.Input;

namespace PelreNix.App;

public sealed class RelayCommand : ICommand
{
    private readonly Action<object?> _execute;

    public RelayCommand(Action<object?> execute)
    {
        _execute = execute;
    }

    public event EventHandler? CanExecuteChanged
    {
        add { }
        remove { }
    }

    public bool CanExecute(object? parameter) => true;
    public void Execute(object? parameter) => _execute(parameter);
}
