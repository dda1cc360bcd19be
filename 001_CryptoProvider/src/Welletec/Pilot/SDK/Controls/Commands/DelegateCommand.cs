using System;

namespace Welletec.Pilot.SDK.Controls.Commands
{
    /// <summary>
    /// Typed command. The base receives wrappers that cast the object parameter to T, so a
    /// parameter of another type fails with InvalidCastException when the command runs.
    /// </summary>
    public class DelegateCommand<T> : DelegateCommandBase
    {
        /// <summary>
        /// Капсюлирует делегат типа Action&lt;T&gt; в команде. Неограниченно выполняется. 
        /// </summary>
        /// <param name="executeMethod">Выполняемый делегат</param>
        public DelegateCommand(Action<T> executeMethod)
            : this(executeMethod, o => true)
        {
        }

        /// <summary>
        ///  Капсюлирует делегат типа Action&lt;T&gt; в команде. Возможно ограниченное выполнение. 
        /// </summary>
        /// <param name="executeMethod">Выполняемый делегат</param>
        /// <param name="canExecuteMethod">Делегат описывающий возможно ли выполнить текущую команду.</param>
        public DelegateCommand(Action<T> executeMethod, Func<T, bool> canExecuteMethod)
            : base(o => executeMethod((T)o), (o => canExecuteMethod((T)o)))
        {
            // The lambdas passed to base only capture the delegates, so checking them for null
            // after the base constructor runs is still before any call.
            if (executeMethod == null || canExecuteMethod == null)
            {
                throw new ArgumentNullException("executeMethod");
            }

            var type = typeof(T);
            // A null command parameter cannot be unboxed to a non-nullable value type, so such T
            // is rejected up front. Nullable<T> is allowed.
            if (type.IsValueType)
            {
                if ((!type.IsGenericType) || (!typeof(Nullable<>).IsAssignableFrom(type.GetGenericTypeDefinition())))
                {
                    throw new InvalidCastException();
                }
            }
        }

        /// <summary>
        /// Определяет, можно ли выполнить определенную операцию.
        /// </summary>
        public bool CanExecute(T parameter)
        {
            // The parameter is boxed to object and passes back through the casting wrapper.
            return base.CanExecute(parameter);
        }

        /// <summary>
        /// Выполняет определенную операцию.
        /// </summary>
        public void Execute(T parameter)
        {
            base.Execute(parameter);
        }
    }
    /// <summary>
    /// Команда без параметров.
    /// </summary>
    public class DelegateCommand : DelegateCommandBase
    {
        /// <summary>
        /// Капсюлирует делегат в команде. Неограниченно выполняется. 
        /// </summary>
        /// <param name="executeMethod">Выполняемый делегат</param>
        public DelegateCommand(Action executeMethod)
            : this(executeMethod, () => true)
        {
        }

        /// <summary>
        ///  Капсюлирует делегат в команде. Возможно ограниченное выполнение. 
        /// </summary>
        /// <param name="executeMethod">Выполняемый делегат</param>
        /// <param name="canExecuteMethod">Делегат описывающий возможно ли выполнить текущую команду.</param>
        public DelegateCommand(Action executeMethod, Func<bool> canExecuteMethod)
            : base(o => executeMethod(), (o => canExecuteMethod()))
        {
            if (executeMethod == null || canExecuteMethod == null)
            {
                throw new ArgumentNullException("executeMethod");
            }
        }

        /// <summary>
        /// The wrapped delegate ignores its parameter, so these overloads pass null.
        /// </summary>
        public void Execute()
        {
            this.Execute(null);
        }

        public bool CanExecute()
        {
            return this.CanExecute(null);
        }

    }
}
