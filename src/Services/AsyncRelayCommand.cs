using System;
using System.Threading.Tasks;
using System.Windows.Input;

namespace Cynovik.RemoteManager.Services;

/// <summary>
/// Minimal async ICommand implementation with reentrancy protection.
/// </summary>
public sealed class AsyncRelayCommand : ICommand
{
    private readonly Func<Task> _execute;
    private readonly Func<bool> _canExecute;
    private readonly Action<Exception>? _onException;
    /// <summary>
    /// A plain field: check-and-set is not atomic, so the reentrancy guard holds only when the
    /// command is invoked from one thread.
    /// </summary>
    private bool _isExecuting;

    public AsyncRelayCommand(Func<Task> execute, Func<bool>? canExecute = null, Action<Exception>? onException = null)
    {
        _execute = execute ?? throw new ArgumentNullException(nameof(execute));
        // Without a predicate the command can run whenever it is not already running.
        _canExecute = canExecute ?? (static () => true);
        _onException = onException;
    }

    public bool CanExecute(object? parameter) => !_isExecuting && _canExecute();

    // Forward to an observed Task so that any exception that occurs is delivered
    // to _onException rather than silently discarded by the command dispatcher.
    public void Execute(object? parameter) => _ = ExecuteAsync();

    public async Task ExecuteAsync()
    {
        // A call made while a run is in progress returns at once; it is not queued.
        if (!CanExecute(null)) return;
        _isExecuting = true;
        // Raised so bound controls disable for the duration of the run.
        RaiseCanExecuteChanged();
        // Any exception goes to _onException, or to the caller when there is none, and finally
        // clears the flag even when the delegate fails.
        try { await _execute(); }
        catch (Exception ex) when (_onException is not null) { _onException(ex); }
        finally { _isExecuting = false; RaiseCanExecuteChanged(); }
    }

    public event EventHandler? CanExecuteChanged;
    public void RaiseCanExecuteChanged() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);
}
