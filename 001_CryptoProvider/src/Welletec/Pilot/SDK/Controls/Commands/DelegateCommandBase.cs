using System;
using System.Windows.Input;

namespace Welletec.Pilot.SDK.Controls.Commands
{
    /// <summary>
    /// Команда на делегатах с параметром типа object.
    /// </summary>
    public abstract class DelegateCommandBase : ICommand
    {
        private readonly Action<object> _executeMethod;
        private readonly Func<object, bool> _canExecuteMethod;

        /// <summary>
        /// Both delegates are required: CanExecute and Execute call them directly.
        /// </summary>
        protected DelegateCommandBase(Action<object> executeMethod, Func<object, bool> canExecuteMethod)
        {
            _executeMethod = executeMethod;
            _canExecuteMethod = canExecuteMethod;
        }

        /// <summary>
        /// Raised only by RaiseCanExecuteChanged, so bindings see new availability only when that
        /// is called.
        /// </summary>
        public event EventHandler CanExecuteChanged;

        public bool CanExecute(object parameter) => _canExecuteMethod(parameter);

        public void Execute(object parameter) => _executeMethod(parameter);

        /// <summary>
        /// Сообщает привязкам, что доступность команды могла измениться.
        /// </summary>
        public void RaiseCanExecuteChanged() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);
    }
}
