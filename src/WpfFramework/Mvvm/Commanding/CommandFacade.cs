/*
 * Adapts a pair of delegates to WPF's ICommand. CanExecute and Execute pass the parameter straight
 * to the stored predicate and action. Bound controls re-query CanExecute only when the owner calls
 * RaiseCanExecuteChanged.
 */
using System;
using System.Windows.Input;

namespace WpfFramework.Mvvm.Commanding
{
    internal class CommandFacade : ICommand
    {
        private readonly Predicate<object?> canExecute_;
        private readonly Action<object?> execute_;

        public event EventHandler? CanExecuteChanged;

        public virtual bool CanExecute(object? parameter) => canExecute_(parameter);

        public virtual void Execute(object? parameter) => execute_(parameter);

        /// <summary>
        /// A command built without a predicate is always enabled.
        /// </summary>
        public CommandFacade(Action<object?> execute)
            : this(_ => true, execute)
        { }

        public CommandFacade(Predicate<object?> canExecute, Action<object?> execute)
        {
            execute_ = execute;
            canExecute_ = canExecute;
        }

        public void RaiseCanExecuteChanged() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);
    }
}
