using System;
using System.Windows.Input;

namespace GalviVo.UI.Mvvm;

/// <summary>A command that runs an action, when its optional predicate allows.</summary>
public sealed class RelayCommand : ICommand
{
    private readonly Action _execute;
    private readonly Func<bool> _canExecute;

    public RelayCommand(Action execute, Func<bool> canExecute = null)
    {
        _execute = execute;
        _canExecute = canExecute;
    }

    // The predicates read state fixed for the command's lifetime, so nothing raises this.
#pragma warning disable CS0067
    public event EventHandler CanExecuteChanged;
#pragma warning restore CS0067

    public bool CanExecute(object parameter) => _canExecute == null || _canExecute();

    public void Execute(object parameter)
    {
        if (CanExecute(parameter)) _execute();
    }
}
