// Plain stand-in for the DevExpress MVVM delegate commands. They run the given delegates and raise
// CanExecuteChanged through their own event only; no WPF type (such as CommandManager) is touched,
// so view models that use them run on plain .NET.
using System;
using System.Windows.Input;

namespace DevExpress.Mvvm
{
    /// <summary>
    /// Command whose parameter is passed on as T.
    /// </summary>
    public class DelegateCommand<T> : ICommand
    {
        private readonly Action<T> _execute;
        private readonly Func<T, bool> _canExecute;

        public DelegateCommand(Action<T> execute)
            : this(execute, null)
        {
        }

        /// <summary>
        /// useCommandManager is accepted for the callers' sake; this stand-in never asks WPF's
        /// CommandManager to requery, so CanExecuteChanged is raised only by RaiseCanExecuteChanged.
        /// </summary>
        public DelegateCommand(Action<T> execute, Func<T, bool> canExecute, bool? useCommandManager = null)
        {
            _execute = execute ?? throw new ArgumentNullException(nameof(execute));
            _canExecute = canExecute;
        }

        public event EventHandler CanExecuteChanged;

        public bool CanExecute(object parameter)
        {
            return _canExecute == null || _canExecute(ToParameter(parameter));
        }

        public void Execute(object parameter)
        {
            if (CanExecute(parameter))
            {
                _execute(ToParameter(parameter));
            }
        }

        public void RaiseCanExecuteChanged()
        {
            CanExecuteChanged?.Invoke(this, EventArgs.Empty);
        }

        private static T ToParameter(object parameter)
        {
            return parameter == null ? default : (T)parameter;
        }
    }

    /// <summary>
    /// Command without a parameter; any parameter given is ignored.
    /// </summary>
    public class DelegateCommand : DelegateCommand<object>
    {
        public DelegateCommand(Action execute)
            : this(execute, null)
        {
        }

        public DelegateCommand(Action execute, Func<bool> canExecute, bool? useCommandManager = null)
            : base(execute == null ? null : _ => execute(), canExecute == null ? null : _ => canExecute())
        {
        }
    }
}
