using System.Windows.Input;

namespace Odak.UI;

/// <summary>
/// Temsilciyle çalışan komut. CanExecute, <see cref="CommandManager.InvalidateRequerySuggested"/>
/// ile yeniden sorgulanır.
/// </summary>
public class RelayCommand : ICommand
{
    private readonly Action<object?> _execute;
    private readonly Predicate<object?>? _canExecute;

    public RelayCommand(Action<object?> execute, Predicate<object?>? canExecute = null)
    {
        _execute = execute ?? throw new ArgumentNullException(nameof(execute));
        _canExecute = canExecute;
    }

    /// <summary>
    /// This command never raises the event itself. Refreshes come from
    /// CommandManager.RequerySuggested, which keeps its handlers as weak references.
    /// </summary>
    public event EventHandler? CanExecuteChanged
    {
        add => CommandManager.RequerySuggested += value;
        remove => CommandManager.RequerySuggested -= value;
    }

    /// <summary>
    /// Without a predicate, the command can always run.
    /// </summary>
    public bool CanExecute(object? parameter) => _canExecute?.Invoke(parameter) ?? true;

    public void Execute(object? parameter) => _execute(parameter);
}

/// <summary>
/// Görev döndüren komut. Çalışırken yeniden çalıştırılamaz (CanExecute false döner).
/// </summary>
public class AsyncRelayCommand : ICommand
{
    private readonly Func<object?, Task> _execute;
    private readonly Predicate<object?>? _canExecute;
    private bool _isExecuting;

    public AsyncRelayCommand(Func<object?, Task> execute, Predicate<object?>? canExecute = null)
    {
        _execute = execute ?? throw new ArgumentNullException(nameof(execute));
        _canExecute = canExecute;
    }

    public event EventHandler? CanExecuteChanged
    {
        add => CommandManager.RequerySuggested += value;
        remove => CommandManager.RequerySuggested -= value;
    }

    public bool CanExecute(object? parameter) => !_isExecuting && (_canExecute?.Invoke(parameter) ?? true);

    /// <summary>
    /// As an async void method, any exception from the task is rethrown to the dispatcher after the
    /// finally has cleared the flag.
    /// </summary>
    public async void Execute(object? parameter)
    {
        // Execute checks CanExecute itself because code can call it directly while a run is in
        // progress.
        if (!CanExecute(parameter)) return;
        _isExecuting = true;
        // This requery makes bound buttons show the disabled state while the task runs.
        CommandManager.InvalidateRequerySuggested();
        try
        {
            await _execute(parameter);
        }
        finally
        {
            // The flag is cleared in finally, so a failed task does not leave the command
            // disabled.
            _isExecuting = false;
            CommandManager.InvalidateRequerySuggested();
        }
    }
}
