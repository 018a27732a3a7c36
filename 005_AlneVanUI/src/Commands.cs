using System.Windows.Input;

namespace AlneVan.UI;

/// <summary>
/// Runs an asynchronous action. Execution holds the last run; it never faults, because a failure
/// goes to onError, so callers may await it without a try.
/// </summary>
public sealed class AsyncCommand(Func<object?, Task> action, Action<Exception> onError, Func<bool>? canExecute = null) : ICommand
{
    public event EventHandler? CanExecuteChanged;
    public Task? Execution { get; private set; }
    public bool CanExecute(object? parameter) => canExecute?.Invoke() ?? true;
    public void Execute(object? parameter) => Execution = RunAsync(parameter);
    public void Refresh() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);

    private async Task RunAsync(object? parameter)
    {
        try { await action(parameter); }
        catch (Exception error) { onError(error); }
    }
}

public sealed class RelayCommand(Action<object?> action, Func<bool>? can = null) : ICommand
{
    public event EventHandler? CanExecuteChanged;
    public bool CanExecute(object? parameter) => can?.Invoke() ?? true;
    public void Execute(object? parameter) => action(parameter);
    public void Refresh() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);
}
