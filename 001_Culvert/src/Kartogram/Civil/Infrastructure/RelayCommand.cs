/*
 * Adapts an action and an optional predicate to ICommand, so a button can call code without a
 * command class of its own; Execute and CanExecute both ignore the command parameter.
 */
using System;
using System.Windows.Input;

namespace Kartogram.Civil.Infrastructure
{
    /// <summary>
    /// Команда из делегатов. CanExecuteChanged идёт через CommandManager.RequerySuggested,
    /// поэтому доступность пересчитывается по CommandManager.InvalidateRequerySuggested.
    /// </summary>
    public sealed class RelayCommand : ICommand
    {
        private readonly Action _execute;
        private readonly Func<bool> _canExecute;

        public RelayCommand(Action execute, Func<bool> canExecute = null)
        {
            // A missing action fails when the command is built, not at the first click.
            _execute = execute ?? throw new ArgumentNullException(nameof(execute));
            // With no predicate given, CanExecute is always true.
            _canExecute = canExecute;
        }

        public event EventHandler CanExecuteChanged
        {
            add { CommandManager.RequerySuggested += value; }
            remove { CommandManager.RequerySuggested -= value; }
        }

        public bool CanExecute(object parameter) => _canExecute == null || _canExecute();

        public void Execute(object parameter) => _execute();
    }
}
