/*
 * Code-behind for the concentration editor. Each concentration box commits its row when Enter is
 * pressed or when the box loses keyboard focus, by calling Commit on the IvConcentrationRow in the
 * box's DataContext.
 */
using MelreTec.ViewModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

#nullable enable

namespace MelreTec.View
{
    public partial class IvConcentrationsView : UserControl
    {
        public IvConcentrationsView()
        {
            InitializeComponent();
        }

        private void ConcentrationBox_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Enter)
            {
                return;
            }

            Commit(sender);
            // Marking Enter as handled stops the key from being processed further by the box or
            // its ancestors.
            e.Handled = true;
        }

        private void ConcentrationBox_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            Commit(sender);
        }

        private static void Commit(object box)
        {
            // Boxes whose DataContext is not a row are ignored. The cast throws if the sender is
            // not a FrameworkElement.
            if (((FrameworkElement)box).DataContext is IvConcentrationRow row)
            {
                row.Commit();
            }
        }
    }
}
