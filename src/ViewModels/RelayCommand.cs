/*
 * Adapts a parameterless action and an optional predicate to ICommand, ignoring the command
 * parameter; without a predicate the command is always enabled. Bindings re-query CanExecute only
 * when RaiseCanExecuteChanged is called.
 */
using System.Windows.Input;

namespace Cynovik.RemoteManager.ViewModels;

public sealed class RelayCommand : ICommand
{
    private readonly Action _execute;
    private readonly Func<bool> _canExecute;
    public RelayCommand(Action execute, Func<bool>? canExecute = null)
    {
        _execute = execute ?? throw new ArgumentNullException(nameof(execute));
        _canExecute = canExecute ?? (() => true);
    }
    public bool CanExecute(object? parameter) => _canExecute();
    public void Execute(object? parameter) => _execute();
    public event EventHandler? CanExecuteChanged;
    public void RaiseCanExecuteChanged() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);
}
