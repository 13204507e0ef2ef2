/*
 * Routes keyboard, mouse and button input from a data-entry grid to ManualDataEntryModalViewModel,
 * which owns Rows, SelectedRow and the add, delete, undo and paste operations. Before the buttons,
 * Enter or Ctrl+Delete change rows, pending cell and row edits are committed, and the action is
 * dropped if the commit fails. After a row is added, removed or restored, FocusRow moves the
 * current cell, SelectedRow and keyboard focus onto it.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using MelreTec.ViewModel;

namespace MelreTec.View
{
    public partial class ManualDataEntryModalView : DevExpress.Xpf.Core.ThemedWindow
    {
        private ManualDataEntryModalViewModel ViewModel => DataContext as ManualDataEntryModalViewModel;

        public ManualDataEntryModalView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// When the current cell is not on a ManualEntryRow, SelectedRow is cleared only if its row
        /// has left Rows.
        /// </summary>
        private void DataEntryGrid_CurrentCellChanged(object sender, EventArgs e)
        {
            ManualDataEntryModalViewModel vm = ViewModel;
            if (vm == null) return;
            ManualEntryRow row = DataEntryGrid.CurrentCell.Item as ManualEntryRow;
            if (row != null)
                vm.SelectedRow = row;
            else if (vm.SelectedRow != null && !vm.Rows.Contains(vm.SelectedRow))
                vm.SelectedRow = null;
        }

        private void AddRowButton_Click(object sender, RoutedEventArgs e)
        {
            if (ViewModel == null) return;
            if (!CommitGridEdit()) return;
            FocusRow(ViewModel.AddRow(), DataEntryGrid.Columns[0]);
        }

        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.V || !IsCtrl()) return;
            ManualDataEntryModalViewModel vm = ViewModel;
            if (vm == null) return;
            if (Keyboard.FocusedElement is Visual focused
                && (DataEntryGrid.IsAncestorOf(focused) || JobNameBox == focused || JobNameBox.IsAncestorOf(focused)))
                return; // the grid does its own cell-aware paste
            e.Handled = true;
            vm.PasteFromClipboard();
        }

        private void DataEntryGrid_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            ManualDataEntryModalViewModel vm = ViewModel;
            if (vm == null) return;
            // A focused TextBox means a cell is being edited, so Ctrl+V and Delete keep their
            // normal text behaviour.
            bool typing = Keyboard.FocusedElement is TextBox;
            if (e.Key == Key.V && IsCtrl())
            {
                if (typing) return; // let fast typing use the normal TextBox paste
                e.Handled = true;
                DataGridCellInfo cell = DataEntryGrid.CurrentCell;
                ManualEntryRow row = cell.Item as ManualEntryRow;
                // With no row under the current cell, paste starts at SpareRowIndex.
                int startIndex = row != null ? vm.Rows.IndexOf(row) : vm.SpareRowIndex;
                vm.HandlePaste(ColumnName(cell.Column), startIndex);
                return;
            }
            // Delete clears the current cell and Ctrl+Delete removes its row. Auto-repeats are
            // ignored, so holding the key acts once.
            if (e.Key == Key.Delete && !typing && !e.IsRepeat)
            {
                DataGridCellInfo cell = DataEntryGrid.CurrentCell;
                if (cell.Column == null || !(cell.Item is ManualEntryRow row)) return;
                e.Handled = true;
                if (IsCtrl()) RemoveRow(row, cell.Column);
                else row.SetCell(ColumnName(cell.Column), "");
                return;
            }
            // Enter on the last row commits the edit, and if the row is not blank it appends a row
            // and focuses the same column. On other rows Enter keeps the grid's default behaviour.
            if (e.Key == Key.Enter && Keyboard.Modifiers == ModifierKeys.None)
            {
                DataGridCellInfo cell = DataEntryGrid.CurrentCell;
                if (cell.Column == null || !(cell.Item is ManualEntryRow row) || row != vm.Rows.LastOrDefault()) return;
                e.Handled = true;
                if (!CommitGridEdit() || row.IsBlank) return;
                FocusRow(vm.AddRow(), cell.Column);
            }
        }

        private void RemoveRowButton_Click(object sender, RoutedEventArgs e)
        {
            if (ViewModel?.CanRemoveRow != true) return;
            RemoveRow(ViewModel.SelectedRow, DataEntryGrid.CurrentCell.Column ?? DataEntryGrid.Columns[0]);
        }

        private void UndoRemoveRowButton_Click(object sender, RoutedEventArgs e)
        {
            if (ViewModel == null || !CommitGridEdit()) return;
            ManualEntryRow row = ViewModel.UndoRemoveRow();
            if (row != null)
                FocusRow(row, DataEntryGrid.CurrentCell.Column ?? DataEntryGrid.Columns[0]);
        }

        /// <summary>
        /// The layout is updated so the row's container exists. Focus then goes to the cell if its
        /// container is found, or to the grid otherwise.
        /// </summary>
        private void FocusRow(ManualEntryRow row, DataGridColumn column)
        {
            DataEntryGrid.ScrollIntoView(row, column);
            DataEntryGrid.CurrentCell = new DataGridCellInfo(row, column);
            ViewModel.SelectedRow = row;
            DataEntryGrid.UpdateLayout();
            if (DataEntryGrid.ItemContainerGenerator.ContainerFromItem(row) is DataGridRow gridRow
                && column.GetCellContent(gridRow)?.Parent is DataGridCell cell)
                cell.Focus();
            else
                DataEntryGrid.Focus();
        }

        /// <summary>Commits any in-progress cell/row edit so pasting or adding a row
        /// cannot wipe a value the engineer typed but hadn't committed yet.</summary>
        private bool CommitGridEdit()
        {
            // The && short-circuits, so a failed cell commit returns false without committing the
            // row.
            return DataEntryGrid.CommitEdit(DataGridEditingUnit.Cell, exitEditingMode: true)
                && DataEntryGrid.CommitEdit(DataGridEditingUnit.Row, exitEditingMode: true);
        }

        private void RemoveRow(ManualEntryRow row, DataGridColumn column)
        {
            ManualDataEntryModalViewModel vm = ViewModel;
            // The index is read before deletion so focus lands on the row now at that position,
            // clamped to the last row. For example, deleting index 4 of 5 rows focuses index 3.
            int index = vm.Rows.IndexOf(row);
            if (!CommitGridEdit()) return;
            if (!vm.DeleteRow(row)) return;
            ManualEntryRow nearest = vm.Rows[Math.Min(index, vm.Rows.Count - 1)];
            FocusRow(nearest, column);
        }

        private static bool IsCtrl() => (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control;

        /// <summary>
        /// The binding path serves as the column key for SetCell and HandlePaste. A column that is
        /// not bound yields null.
        /// </summary>
        private static string ColumnName(DataGridColumn column)
            => (column as DataGridBoundColumn)?.Binding is System.Windows.Data.Binding binding
               ? binding.Path?.Path : null;

        /// <summary>
        /// Ensures a row exists at SpareRowIndex, then makes its first column the current cell, so
        /// a following Ctrl+V in the grid pastes from there.
        /// </summary>
        private void PasteZone_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            ManualDataEntryModalViewModel vm = ViewModel;
            if (vm == null) return;
            if (vm.SpareRowIndex >= vm.Rows.Count)
                vm.AddRow();
            ManualEntryRow target = vm.Rows[vm.SpareRowIndex];
            DataEntryGrid.Focus();
            DataEntryGrid.ScrollIntoView(target);
            DataEntryGrid.CurrentCell = new DataGridCellInfo(target, DataEntryGrid.Columns[0]);
        }
    }
}
