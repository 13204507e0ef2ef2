/*
 * Code-behind for a workflow view that resets the bound view model's parameters when a combo box
 * selection changes, but only for changes the user made.
 */
using MelreTec.ViewModel;
using System.Windows;
using System.Windows.Controls;

#nullable enable

namespace MelreTec.View
{
    public partial class BasicView : WorkflowViewBase
    {
        public BasicView()
        {
            InitializeComponent();
        }

        public BasicViewModel? ViewModel => DataContext as BasicViewModel;


        private void ComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (sender is not ComboBox combo || ViewModel == null)
            {
                return;
            }

            // Ignores changes made by bindings or code. Only a change made while the drop-down is
            // open or the combo has keyboard focus counts as a user change.
            if (!combo.IsDropDownOpen && !combo.IsKeyboardFocusWithin)
            {
                return;
            }
            ViewModel.ResetParametersClicked.Execute(null);
        }
    }
}
