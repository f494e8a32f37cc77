/*
 * Wraps a delegate as a WPF ICommand with an optional predicate; when no predicate is given,
 * CanExecute always returns true.
 */
using System.Windows.Input;

namespace CertVault.Ui.ViewModels;

public class RelayCommand : ICommand
{
    private readonly Action<object?> _execute;
    private readonly Func<object?, bool>? _canExecute;

    public RelayCommand(Action<object?> execute, Func<object?, bool>? canExecute = null)
    {
        _execute = execute ?? throw new ArgumentNullException(nameof(execute));
        _canExecute = canExecute;
    }

    public bool CanExecute(object? parameter) => _canExecute?.Invoke(parameter) ?? true;

    public void Execute(object? parameter) => _execute(parameter);

    /// <summary>
    /// Handlers are attached to CommandManager.RequerySuggested, so WPF re-evaluates CanExecute on
    /// its own requery events; this class never raises the event itself.
    /// </summary>
    public event EventHandler? CanExecuteChanged
    {
        add => CommandManager.RequerySuggested += value;
        remove => CommandManager.RequerySuggested -= value;
    }
}
