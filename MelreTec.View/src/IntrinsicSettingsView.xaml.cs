/*
 * Commits the molecular weight entry when Enter is pressed or the editor loses focus, pushing the
 * editor text to its binding first.
 */
using System.Windows;
using System.Windows.Data;
using System.Windows.Input;
using MelreTec.ViewModel;

namespace MelreTec.View
{
    /// <summary>
    /// Interaction logic for IntrinsicSettingsView.xaml
    /// </summary>
    public partial class IntrinsicSettingsView : WorkflowViewBase
    {
        public IntrinsicSettingsViewModel ViewModel => DataContext as IntrinsicSettingsViewModel;

        public IntrinsicSettingsView()
        {
            InitializeComponent();
        }
        private void OnKeyDownHandler(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                CommitMolecularWeight();
            }
        }

        private void MolecularWeight_LostFocus(object sender, RoutedEventArgs e)
        {
            CommitMolecularWeight();
        }

        private void CommitMolecularWeight()
        {
            // The binding is read from the DevExpress editor's own Text property, not
            // TextBox.TextProperty; a missing binding gives null and skips the push.
            var bindingExpression = BindingOperations.GetBindingExpression(
                txtMolecularWeight,
                DevExpress.Xpf.Editors.TextEditBase.TextProperty);

            if (bindingExpression?.IsDirty == true)
            {
                bindingExpression.UpdateSource();
            }

            // Pressing Enter and then leaving the field runs this twice; the second time the
            // binding is no longer dirty, but the view model commit is still called.
            ViewModel?.IntrinsicSettings.CommitMolecularWeight();
        }
    }
}
