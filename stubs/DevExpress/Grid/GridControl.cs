// Plain stand-in for the DevExpress WPF data grid. It draws no rows; it keeps its items source,
// columns, view and selection (mirrored into a bound SelectedItems list), and answers row questions
// with row handle = list index (this stand-in neither sorts, groups nor filters, so every row is
// visible in list order).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace DevExpress.Xpf.Grid
{
    public class GridControl : Control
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
            DependencyProperty.Register(nameof(SelectionMode), typeof(MultiSelectMode), typeof(GridControl));

        public static readonly DependencyProperty CurrentItemProperty =
            DependencyProperty.Register(nameof(CurrentItem), typeof(object), typeof(GridControl));

        public static readonly RoutedEvent FilterChangedEvent =
            EventManager.RegisterRoutedEvent(nameof(FilterChanged), RoutingStrategy.Direct,
                typeof(RoutedEventHandler), typeof(GridControl));

        private readonly List<int> _selectedRowHandles = new List<int>();

        public GridControl()
        {
            Columns = new ObservableCollection<GridColumn>();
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
            }
        }

        /// <summary>
        /// Unselects the row; it also leaves a bound SelectedItems list.
        /// </summary>
        public void UnselectItem(int rowHandle)
        {
            if (_selectedRowHandles.Remove(rowHandle))
            {
                SelectedItems?.Remove(GetRow(rowHandle));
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

        private static void OnItemsSourceChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var grid = (GridControl)d;
            grid._selectedRowHandles.Clear();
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
    }

    public enum MultiSelectMode
    {
        None,
        Row
    }
}
