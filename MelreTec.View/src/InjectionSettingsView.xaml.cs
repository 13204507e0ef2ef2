/*
 * Code-behind for the injection settings view: text inputs push pending edits to their bindings
 * and ask the view model to commit on focus loss, and two popups open on mouse enter and close on
 * mouse down.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using MelreTec.ViewModel;

namespace MelreTec.View
{
    /// <summary>
    /// Interaction logic for InjectionSettingsView.xaml
    /// </summary>
    public partial class InjectionSettingsView : WorkflowViewBase
    {
        /// <summary>
        /// Null when the DataContext is not this view model type; callers use ?. so the commit is
        /// skipped then.
        /// </summary>
        public InjectionSettingsViewModel ViewModel => DataContext as InjectionSettingsViewModel;

        public InjectionSettingsView()
        {
            InitializeComponent();
        }

        private void Input_LostFocus(object sender, RoutedEventArgs e)
        {
            if (sender is TextBox tb)
            {
                var bindingExpression = BindingOperations.GetBindingExpression(tb, TextBox.TextProperty);
                // Writing a dirty binding first means CommitSettings sees the text just typed
                // rather than the last value pushed.
                if (bindingExpression?.IsDirty == true)
                {
                    bindingExpression.UpdateSource();
                }
            }
            ViewModel?.CommitSettings();
        }

        private void Button_MouseEnter(object sender, MouseEventArgs e)
        {
            TooltipPopup2.IsOpen = true;
        }

        private void TextBlock_MouseEnter(object sender, MouseEventArgs e)
        {
            InfoPopup2.IsOpen = true;
        }

        private void Image_MouseDown(object sender, MouseButtonEventArgs e)
        {
            TooltipPopup2.IsOpen = false;
        }

        private void TextBlock_MouseDown(object sender, MouseButtonEventArgs e)
        {
            InfoPopup2.IsOpen = false;
        }
    }
}
