using System.Windows;
using System.Windows.Input;
using DevExpress.Xpf.Core;
using DevExpress.Xpf.Editors;
using MelreTec.ViewModel.Shell;

namespace MelreTec.View.Shell
{
    /// <summary>
    /// Code-behind for the audit log viewer. All real logic lives on the
    /// view-model; this file only handles WPF concerns that don't belong in
    /// the VM (initial focus on open, Enter-key submission, etc.).
    /// </summary>
    public partial class AuditView : ThemedWindow
    {
        /// <summary>
        /// This is null unless DataContext is an AuditViewModel. The handlers guard with
        /// null-conditional access.
        /// </summary>
        public AuditViewModel ViewModel => DataContext as AuditViewModel;

        public AuditView()
        {
            this.InitializeComponent();

            // Unlike the login window, focus is set directly in Loaded rather than through the
            // dispatcher.
            Loaded += (s, e) =>
            {
                // Initial focus lands on the Event filter box so the user can
                // type and hit Enter to query without aiming the mouse.
                EventTypeFilterBox.Focus();
            };
        }

        private void EventTypeFilter_KeyUp(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                if (ViewModel?.RefreshCommand?.CanExecute(null) == true)
                {
                    // After the refresh, the filter box is refocused and its text selected, so the
                    // next typed filter replaces the old one.
                    ViewModel.RefreshCommand.Execute(null);
                    var tb = sender as TextEdit;
                    if (tb != null)
                        Dispatcher.BeginInvoke(new System.Action(() =>
                        {
                            tb.Focus();
                            tb.SelectAll();
                        }));
                    // Marked handled only when the refresh actually ran.
                    e.Handled = true;
                }
            }
        }

        /// <summary>
        /// Both DateEdit controls share this handler. The sender decides which one gets focus back,
        /// with no SelectAll.
        /// </summary>
        private void DateEdit_KeyUp(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                if (ViewModel?.RefreshCommand?.CanExecute(null) == true)
                {
                    ViewModel.RefreshCommand.Execute(null);
                    var de = sender as DateEdit;
                    if (de != null)
                        Dispatcher.BeginInvoke(new System.Action(() => de.Focus()));
                    e.Handled = true;
                }
            }
        }
    }
}
