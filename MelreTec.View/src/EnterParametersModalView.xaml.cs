/*
 * Code-behind for a themed window whose grid shows AnalysisParameters rows. Editors are blocked on
 * label rows outside the fifth column, Enter moves the table view to the next row, and Esc closes
 * the window. Closing, whether by Esc or otherwise, runs the handler that asks the view model to
 * save its clone. ViewModel stays null until the DataContext is an EnterParametersModalViewModel.
 */
using System.ComponentModel;
using System.Windows.Input;
using DevExpress.Xpf.Core;
using DevExpress.Xpf.Grid;
using MelreTec.Model;
using MelreTec.ViewModel;

namespace MelreTec.View
{
    public partial class EnterParametersModalView : ThemedWindow
    {
        public EnterParametersModalViewModel ViewModel
        {
            get { return DataContext as EnterParametersModalViewModel; }
        }

        public EnterParametersModalView()
        {
            InitializeComponent();
        }

        // Rows labelled Unit, Name or Units get no editor, except in the fifth column.
        private void view_ShowingEditor(object sender, ShowingEditorEventArgs e)
        {
            if (e.Column.FieldName == "FifthColumn")
            {
                return;
            }

            // The label test is an exact, case-sensitive string match, so a row whose first column
            // reads "unit" still gets an editor in every column.
            var dataType = e.Row as AnalysisParameters;
            if (dataType.FirstColumn == "Unit" || dataType.FirstColumn == "Name" || dataType.FirstColumn == "Units")
            {
                e.Cancel = true;
            }
        }

        private void UIElement_OnPreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                (sender as TableView).MoveNextRow();
            }
        }

        // Esc closes the window.
        private void HandleEsc(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                this.Close();
            }
        }

        // On close, the view model saves its clone when DoNotSave is set.
        private void Window_Closing(object sender, CancelEventArgs e)
        {
            if (this.ViewModel.DoNotSave)
            {
                this.ViewModel.SaveClone();
            }
        }
    }
}
