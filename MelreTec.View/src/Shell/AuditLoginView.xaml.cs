using System.Windows;
using System.Windows.Input;
using DevExpress.Xpf.Core;
using MelreTec.ViewModel.Shell;

namespace MelreTec.View.Shell
{
    /// <summary>
    /// Code-behind for the modal login surface. All logic lives on the view-model;
    /// this file only handles WPF-specific concerns that don't belong in the VM:
    /// initial focus on open and Enter-key submission.
    /// </summary>
    public partial class AuditLoginView : ThemedWindow
    {
        /// <summary>
        /// This is null unless DataContext is an AuditLoginViewModel, which is why the handlers use
        /// null-conditional access.
        /// </summary>
        public AuditLoginViewModel ViewModel => DataContext as AuditLoginViewModel;

        public AuditLoginView()
        {
            this.InitializeComponent();

            // Initial focus: drop into the username box so the user can type
            // without aiming the mouse. SelectAll makes a typed first character
            // replace any pre-filled value instead of inserting mid-string.
            Loaded += (s, e) =>
            {
                // The dispatcher defers this so focus is set after the Loaded handler returns.
                Dispatcher.BeginInvoke(new System.Action(() =>
                {
                    UsernameBox.Focus();
                    UsernameBox.SelectAll();
                }));
            };
        }

        private void Username_KeyUp(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                // Enter from the login box moves the cursor down to the password
                // field.
                Dispatcher.BeginInvoke(new System.Action(() =>
                {
                    // This is deferred until the current KeyUp finishes routing. SelectAll lets
                    // typing replace an existing password.
                    PasswordBox.Focus();
                    PasswordBox.SelectAll();
                }));
                // Marked handled so Enter does not route further up the tree.
                e.Handled = true;
            }
        }

        private void Password_KeyUp(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                // Only submit when the login command can execute.
                if (ViewModel?.LoginCommand?.CanExecute(null) == true)
                {
                    // When CanExecute is false, Enter stays unhandled and nothing is submitted.
                    ViewModel.LoginCommand.Execute(null);
                    e.Handled = true;
                }
            }
        }
    }
}
