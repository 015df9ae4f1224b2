/*
 * Wraps a parameterless action as an ICommand that can always run; the command parameter is
 * ignored and bound controls are never told to re-query CanExecute.
 */
using System;
using System.Windows.Input;

namespace TorraRen.Services;

/// <summary>Minimal ICommand for XAML command bindings.</summary>
public sealed class RelayCommand : ICommand
{
    private readonly Action _execute;

    public RelayCommand(Action execute)
    {
        _execute = execute ?? throw new ArgumentNullException(nameof(execute));
    }

    public event EventHandler? CanExecuteChanged
    {
        // Handlers are discarded: CanExecute is constant, so there is never a change to report.
        add { }
        remove { }
    }

    public bool CanExecute(object? parameter) => true;

    public void Execute(object? parameter) => _execute();
}
