/*
 * Code-behind for a themed modal window that loads its XAML and validates TextEdit input; only the
 * editor named MinimumRsquaredEdit is range-checked, and only when its value parses as a double.
 */
using MelreTec.Model;
using MelreTec.ViewModel;
using DevExpress.Xpf.Editors;

namespace MelreTec.View
{
    /// <summary>
    /// Interaction logic for FilterSettingsModalView.xaml
    /// </summary>
    public partial class FilterSettingsModalView : DevExpress.Xpf.Core.ThemedWindow
    {
        public FilterSettingsModalView() 
        {
            InitializeComponent();
        }

        /// <summary>
        /// Validation event handler for all TextEdit controls.
        /// </summary>
        private void TextEdit_Validate(object sender, DevExpress.Xpf.Editors.ValidationEventArgs e)
        {
            var textEdit = sender as TextEdit;
            if (textEdit == null)
            {
                return;
            }

            // Only check if there is a value
            if (e.Value == null)
            {
                return;
            }
            
            // A value that does not parse as a number, such as "abc", returns here without an
            // error.
            if (!double.TryParse(e.Value.ToString(), out double value))
            {
                return;
            }

            if (textEdit.Name == "MinimumRsquaredEdit")
            {
                // The bounds are inclusive: 0 and 1 pass, while -0.1 or 1.5 set the error.
                if (value < 0 || value > 1)
                {
                    e.SetError("Value has to between 0 and 1");
                }
            }
        }
    }
}
