/*
 * ICommand over an async action, with or without the command parameter and an optional
 * can-execute predicate. It is disabled while its own action runs; WPF asks it again through
 * CommandManager.RequerySuggested.
 */
using System.Windows.Input;

namespace RalleDex.Launcher.Desktop;

public sealed class AsyncCommand : ICommand
{
    private readonly Func<object?, Task> _execute;
    private readonly Func<bool>? _canExecute;
    private bool _running;

    public AsyncCommand(Func<Task> execute, Func<bool>? canExecute = null) : this(_ => execute(), canExecute) { }

    public AsyncCommand(Func<object?, Task> execute, Func<bool>? canExecute = null)
    {
        _execute = execute;
        _canExecute = canExecute;
    }

    public event EventHandler? CanExecuteChanged
    {
        add => CommandManager.RequerySuggested += value;
        remove => CommandManager.RequerySuggested -= value;
    }

    public bool CanExecute(object? parameter) => !_running && (_canExecute?.Invoke() ?? true);

    // Un'eccezione non gestita dall'azione arriva al Dispatcher, che l'App registra e mostra.
    public async void Execute(object? parameter)
    {
        _running = true;
        CommandManager.InvalidateRequerySuggested();
        try
        {
            await _execute(parameter);
        }
        finally
        {
            _running = false;
            CommandManager.InvalidateRequerySuggested();
        }
    }
}
