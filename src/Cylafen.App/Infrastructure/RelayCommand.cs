using System.Windows.Input;

namespace Cylafen.App.Infrastructure;

/// <summary>Orden enlazable que ejecuta una acción mientras su condición lo permita.</summary>
public sealed class RelayCommand(Action execute, Func<bool>? canExecute = null) : ICommand
{
    public event EventHandler? CanExecuteChanged;

    public bool CanExecute(object? parameter) => canExecute?.Invoke() ?? true;

    public void Execute(object? parameter)
    {
        // CanExecute is checked again, so a direct call while disabled does nothing.
        if (CanExecute(parameter)) execute();
    }

    /// <summary>
    /// Nothing else raises CanExecuteChanged. Callers must invoke this whenever the condition's
    /// inputs change.
    /// </summary>
    public void NotifyCanExecuteChanged() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);
}
