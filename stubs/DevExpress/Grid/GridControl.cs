// Plain stand-in for the DevExpress WPF data grid. It shows its rows in a plain WPF DataGrid: one column
// per GridColumn (a text column bound to FieldName, editable where the row's property is writable and
// the view's ShowingEditor lets it; with a CellTemplate, the template over a cell object whose
// RowData.Row is the row). It keeps its items source, columns, view and selection (mirrored into a bound
// SelectedItems list and both ways into the DataGrid, whose current row is the view's focused row), and
// answers row questions with row handle = list index (this stand-in neither sorts, groups nor filters,
// so every row is visible in list order). Keys pressed in the DataGrid reach the view's PreviewKeyDown
// handlers first, and the view's CalcHitInfo finds the DataGrid row and cell that hold an element.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using DevExpress.Xpf.Core.Native;

namespace DevExpress.Xpf.Grid
{
    public class GridControl : ContentControl
    {
        public static readonly DependencyProperty ItemsSourceProperty =
            DependencyProperty.Register(nameof(ItemsSource), typeof(object), typeof(GridControl),
                new PropertyMetadata(null, OnItemsSourceChanged));

        public static readonly DependencyProperty ViewProperty =
            DependencyProperty.Register(nameof(View), typeof(DataViewBase), typeof(GridControl),
                new PropertyMetadata(null, OnViewChanged));

        public static readonly DependencyProperty SelectedItemsProperty =
            DependencyProperty.Register(nameof(SelectedItems), typeof(IList), typeof(GridControl));

        public static readonly DependencyProperty SelectionModeProperty =
            DependencyProperty.Register(nameof(SelectionMode), typeof(MultiSelectMode), typeof(GridControl),
                new PropertyMetadata(MultiSelectMode.None, (d, e) => ((GridControl)d)._dataGrid.SelectionMode =
                    (MultiSelectMode)e.NewValue == MultiSelectMode.Row ? DataGridSelectionMode.Extended : DataGridSelectionMode.Single));

        public static readonly DependencyProperty CurrentItemProperty =
            DependencyProperty.Register(nameof(CurrentItem), typeof(object), typeof(GridControl));

        public static readonly RoutedEvent FilterChangedEvent =
            EventManager.RegisterRoutedEvent(nameof(FilterChanged), RoutingStrategy.Direct,
                typeof(RoutedEventHandler), typeof(GridControl));

        private readonly List<int> _selectedRowHandles = new List<int>();

        private readonly DataGrid _dataGrid = new DataGrid
        {
            AutoGenerateColumns = false,
            CanUserAddRows = false,
            CanUserDeleteRows = false,
            CanUserSortColumns = false,
            SelectionMode = DataGridSelectionMode.Single
        };

        public GridControl()
        {
            Columns = new ObservableCollection<GridColumn>();
            Columns.CollectionChanged += (sender, e) => ShowColumns();
            _dataGrid.SetBinding(DataGrid.CurrentItemProperty, new Binding(nameof(CurrentItem)) { Source = this, Mode = BindingMode.TwoWay });
            _dataGrid.CurrentCellChanged += DataGrid_CurrentCellChanged;
            _dataGrid.SelectionChanged += DataGrid_SelectionChanged;
            _dataGrid.BeginningEdit += DataGrid_BeginningEdit;
            _dataGrid.PreviewKeyDown += DataGrid_PreviewKeyDown;
            Content = _dataGrid;
        }

        public event RoutedEventHandler FilterChanged
        {
            add => AddHandler(FilterChangedEvent, value);
            remove => RemoveHandler(FilterChangedEvent, value);
        }

        public event ItemsSourceChangedEventHandler ItemsSourceChanged;

        public object ItemsSource
        {
            get => GetValue(ItemsSourceProperty);
            set => SetValue(ItemsSourceProperty, value);
        }

        public DataViewBase View
        {
            get => (DataViewBase)GetValue(ViewProperty);
            set => SetValue(ViewProperty, value);
        }

        public IList SelectedItems
        {
            get => (IList)GetValue(SelectedItemsProperty);
            set => SetValue(SelectedItemsProperty, value);
        }

        public MultiSelectMode SelectionMode
        {
            get => (MultiSelectMode)GetValue(SelectionModeProperty);
            set => SetValue(SelectionModeProperty, value);
        }

        public object CurrentItem
        {
            get => GetValue(CurrentItemProperty);
            set => SetValue(CurrentItemProperty, value);
        }

        public ObservableCollection<GridColumn> Columns { get; }

        public int VisibleRowCount => Rows.Count;

        private IList Rows => ItemsSource as IList
            ?? (ItemsSource as IEnumerable)?.Cast<object>().ToList()
            ?? (IList)Array.Empty<object>();

        public bool IsValidRowHandle(int rowHandle)
        {
            return rowHandle >= 0 && rowHandle < Rows.Count;
        }

        public object GetRow(int rowHandle)
        {
            IList rows = Rows;
            return rowHandle >= 0 && rowHandle < rows.Count ? rows[rowHandle] : null;
        }

        public int GetRowHandleByListIndex(int listIndex)
        {
            return listIndex;
        }

        public int GetRowHandleByVisibleIndex(int visibleIndex)
        {
            return visibleIndex;
        }

        public void BeginDataUpdate()
        {
        }

        public void EndDataUpdate()
        {
        }

        public void BeginSelection()
        {
        }

        public void EndSelection()
        {
        }

        /// <summary>
        /// Selects the row; a bound SelectedItems list gets the row too.
        /// </summary>
        public void SelectItem(int rowHandle)
        {
            if (IsValidRowHandle(rowHandle) && !_selectedRowHandles.Contains(rowHandle))
            {
                _selectedRowHandles.Add(rowHandle);
                object row = GetRow(rowHandle);
                if (SelectedItems != null && !SelectedItems.Contains(row))
                {
                    SelectedItems.Add(row);
                }
                ShowRowSelection(row, true);
            }
        }

        /// <summary>
        /// Unselects the row; it also leaves a bound SelectedItems list.
        /// </summary>
        public void UnselectItem(int rowHandle)
        {
            if (_selectedRowHandles.Remove(rowHandle))
            {
                object row = GetRow(rowHandle);
                SelectedItems?.Remove(row);
                ShowRowSelection(row, false);
            }
        }

        public void SelectAll()
        {
            for (int rowHandle = 0; rowHandle < Rows.Count; rowHandle++)
            {
                SelectItem(rowHandle);
            }
        }

        public void UnselectAll()
        {
            foreach (int rowHandle in _selectedRowHandles.ToArray())
            {
                UnselectItem(rowHandle);
            }
        }

        public int[] GetSelectedRowHandles()
        {
            return _selectedRowHandles.ToArray();
        }

        /// <summary>
        /// This stand-in does not group, so there is nothing to expand or collapse.
        /// </summary>
        public void ExpandAllGroups()
        {
        }

        public void CollapseAllGroups()
        {
        }

        /// <summary>
        /// This stand-in does not filter, so there is no column filter to clear.
        /// </summary>
        public void ClearColumnFilter(GridColumn column)
        {
        }

        private void ShowColumns()
        {
            _dataGrid.Columns.Clear();
            foreach (GridColumn column in Columns)
            {
                _dataGrid.Columns.Add(column.CreateShownColumn());
            }
        }

        /// <summary>
        /// Shows a selection change made by code in the DataGrid, unless the DataGrid shows it already.
        /// </summary>
        private void ShowRowSelection(object row, bool selected)
        {
            if (_dataGrid.SelectionMode == DataGridSelectionMode.Single)
            {
                if (selected || ReferenceEquals(_dataGrid.SelectedItem, row))
                {
                    _dataGrid.SelectedItem = selected ? row : null;
                }
            }
            else if (!selected)
            {
                _dataGrid.SelectedItems.Remove(row);
            }
            else if (!_dataGrid.SelectedItems.Contains(row))
            {
                _dataGrid.SelectedItems.Add(row);
            }
        }

        /// <summary>
        /// A user's selection in the DataGrid goes through SelectItem/UnselectItem (a row the view's CanSelectRow
        /// refuses is taken back); a change the grid already holds, as one made by code, is passed over.
        /// </summary>
        private void DataGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (e.OriginalSource == _dataGrid)
            {
                HandOver(e.RemovedItems, false);
                HandOver(e.AddedItems, true);
            }
        }

        private void HandOver(IList rows, bool selected)
        {
            foreach (object row in rows)
            {
                int rowHandle = _dataGrid.Items.IndexOf(row);
                if (!selected)
                {
                    UnselectItem(rowHandle);
                }
                else if (!_selectedRowHandles.Contains(rowHandle) && (View as TableView)?.AllowsSelecting(row) == false)
                {
                    ShowRowSelection(row, false);
                }
                else
                {
                    SelectItem(rowHandle);
                }
            }
        }

        /// <summary>
        /// The DataGrid's current row is the focused row and, where one row at a time is selected, the selected row.
        /// </summary>
        private void DataGrid_CurrentCellChanged(object sender, EventArgs e)
        {
            object row = _dataGrid.CurrentItem;
            int rowHandle = _dataGrid.Items.IndexOf(row);
            if (rowHandle < 0)
            {
                return;
            }
            _dataGrid.ScrollIntoView(row);
            if (SelectionMode == MultiSelectMode.None)
            {
                _dataGrid.SelectedItem = row;
            }
            if (View != null)
            {
                View.FocusedRowHandle = rowHandle;
            }
        }

        /// <summary>
        /// Raises PreviewKeyDown on the view, which is not in the visual tree. A key that its handlers
        /// handle, or that moves the focused row, is not acted on by the DataGrid again.
        /// </summary>
        private void DataGrid_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (View == null)
            {
                return;
            }
            int focusedRowHandle = View.FocusedRowHandle;
            var viewArgs = new KeyEventArgs(e.KeyboardDevice, e.InputSource, e.Timestamp, e.Key) { RoutedEvent = Keyboard.PreviewKeyDownEvent };
            View.RaiseEvent(viewArgs);
            e.Handled = viewArgs.Handled || View.FocusedRowHandle != focusedRowHandle;
        }

        /// <summary>
        /// The row handle and column of the DataGrid row and cell that hold the element; not in a row when no row
        /// of this grid holds it.
        /// </summary>
        internal TableViewHitInfo CalcHitInfo(DependencyObject d)
        {
            DataGridRow row = LayoutHelper.FindParentObject<DataGridRow>(d);
            if (row == null || ItemsControl.ItemsControlFromItemContainer(row) != _dataGrid)
            {
                return new TableViewHitInfo(null, int.MinValue, false);
            }
            DataGridColumn shownColumn = LayoutHelper.FindParentObject<DataGridCell>(d)?.Column;
            GridColumn column = shownColumn == null ? null : Columns.FirstOrDefault(c => c.ShownColumn == shownColumn);
            return new TableViewHitInfo(column, _dataGrid.Items.IndexOf(row.Item), true);
        }

        private void DataGrid_BeginningEdit(object sender, DataGridBeginningEditEventArgs e)
        {
            GridColumn column = Columns.First(c => c.ShownColumn == e.Column);
            PropertyDescriptor property = TypeDescriptor.GetProperties(e.Row).Find(column.FieldName, false);
            e.Cancel = property == null || property.IsReadOnly || (View as TableView)?.ShowEditor(column, e.Row) == false;
        }

        private static void OnItemsSourceChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var grid = (GridControl)d;
            grid._selectedRowHandles.Clear();
            grid._dataGrid.ItemsSource = e.NewValue as IEnumerable;
            grid._dataGrid.SelectedItem = null;
            grid.ItemsSourceChanged?.Invoke(grid, new ItemsSourceChangedEventArgs());
        }

        private static void OnViewChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (e.NewValue is DataViewBase view)
            {
                view.Grid = (GridControl)d;
            }
        }
    }

    public class GridColumn : FrameworkContentElement
    {
        public static readonly DependencyProperty FieldNameProperty =
            DependencyProperty.Register(nameof(FieldName), typeof(string), typeof(GridColumn));

        public static readonly DependencyProperty HeaderProperty =
            DependencyProperty.Register(nameof(Header), typeof(object), typeof(GridColumn));

        public static readonly DependencyProperty GroupIndexProperty =
            DependencyProperty.Register(nameof(GroupIndex), typeof(int), typeof(GridColumn),
                new PropertyMetadata(-1));

        public static readonly DependencyProperty CellTemplateProperty =
            DependencyProperty.Register(nameof(CellTemplate), typeof(DataTemplate), typeof(GridColumn));

        public static readonly DependencyProperty VisibleProperty =
            DependencyProperty.Register(nameof(Visible), typeof(bool), typeof(GridColumn), new PropertyMetadata(true));

        public string FieldName
        {
            get => (string)GetValue(FieldNameProperty);
            set => SetValue(FieldNameProperty, value);
        }

        /// <summary>
        /// Falls back to the field name when no header is set.
        /// </summary>
        public object Header
        {
            get => GetValue(HeaderProperty) ?? FieldName;
            set => SetValue(HeaderProperty, value);
        }

        /// <summary>
        /// Kept as set; this stand-in does not group rows.
        /// </summary>
        public int GroupIndex
        {
            get => (int)GetValue(GroupIndexProperty);
            set => SetValue(GroupIndexProperty, value);
        }

        public DataTemplate CellTemplate
        {
            get => (DataTemplate)GetValue(CellTemplateProperty);
            set => SetValue(CellTemplateProperty, value);
        }

        public bool Visible
        {
            get => (bool)GetValue(VisibleProperty);
            set => SetValue(VisibleProperty, value);
        }

        internal DataGridColumn ShownColumn { get; private set; }

        /// <summary>
        /// The DataGrid column that shows this one, hidden while Visible is false: a text column bound to FieldName
        /// or, with a CellTemplate, a read-only column (the template's own controls edit the row) that shows the
        /// template over a cell object with RowData.Row = the row, as DevExpress cell templates bind.
        /// </summary>
        internal DataGridColumn CreateShownColumn()
        {
            ShownColumn = CellTemplate == null
                ? new DataGridTextColumn { Binding = new Binding(FieldName) }
                : new TemplateColumn { CellTemplate = CellTemplate, IsReadOnly = true };
            ShownColumn.Header = Header;
            BindingOperations.SetBinding(ShownColumn, DataGridColumn.VisibilityProperty,
                new Binding(nameof(Visible)) { Source = this, Converter = new BooleanToVisibilityConverter() });
            return ShownColumn;
        }

        private class TemplateColumn : DataGridTemplateColumn
        {
            protected override FrameworkElement GenerateElement(DataGridCell cell, object dataItem)
            {
                return new ContentPresenter { Content = new { RowData = new RowData(dataItem) }, ContentTemplate = CellTemplate };
            }
        }
    }

    public enum MultiSelectMode
    {
        None,
        Row
    }
}
