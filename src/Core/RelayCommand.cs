/*
 * Wraps a synchronous delegate as a WPF command whose availability is rechecked on every WPF
 * requery.
 */
using System.Windows.Input;

namespace DorraVan.Core;

/// <summary>A command over a delegate. Buttons re-ask <see cref="CanExecute"/> whenever WPF requeries
/// (CommandManager.InvalidateRequerySuggested).</summary>
public sealed class RelayCommand : ICommand
{
    private readonly Action<object?> _execute;
    private readonly Func<bool>? _canExecute;

    /// <summary>
    /// A parameterless action is adapted by ignoring the command parameter.
    /// </summary>
    public RelayCommand(Action execute, Func<bool>? canExecute = null) : this(_ => execute(), canExecute) { }

    public RelayCommand(Action<object?> execute, Func<bool>? canExecute = null)
    {
        _execute = execute;
        _canExecute = canExecute;
    }

    public event EventHandler? CanExecuteChanged
    {
        add => CommandManager.RequerySuggested += value;
        remove => CommandManager.RequerySuggested -= value;
    }

    /// <summary>
    /// The parameter is ignored, and with no predicate the command is always enabled.
    /// </summary>
    public bool CanExecute(object? parameter) => _canExecute?.Invoke() ?? true;

    public void Execute(object? parameter) => _execute(parameter);
}
