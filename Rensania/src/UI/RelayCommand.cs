using System.Windows.Input;

namespace Rensania.UI;

/// <summary>
/// Command over a delegate. Execute runs the action without checking CanExecute again; the
/// actions check their own conditions at execution.
/// </summary>
public sealed class RelayCommand : ICommand
{
    readonly Action<object?> _execute;
    readonly Func<bool>? _canExecute;

    public RelayCommand(Action execute, Func<bool>? canExecute = null) : this(_ => execute(), canExecute) { }

    public RelayCommand(Action<object?> execute, Func<bool>? canExecute = null)
    {
        _execute = execute;
        _canExecute = canExecute;
    }

    public event EventHandler? CanExecuteChanged;

    public bool CanExecute(object? parameter) => _canExecute?.Invoke() ?? true;

    public void Execute(object? parameter) => _execute(parameter);

    /// <summary>Tells bound controls to query CanExecute again.</summary>
    public void RaiseCanExecuteChanged() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);
}
