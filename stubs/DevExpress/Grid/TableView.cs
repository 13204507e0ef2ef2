// Plain stand-in for the DevExpress WPF grid views (DataViewBase <- GridViewBase <- TableView). They
// draw nothing (the grid shows the rows); they keep the focused row handle (the grid's current row), the
// border templates and the format conditions set on them (not applied), raise FocusedRowHandleChanged
// when the focused row handle changes, and ShowingEditor / CanSelectRow when the grid asks before a cell
// edit or before a user selects a row (CanUnselectRow is not raised). The grid hands them the keys pressed
// in it (PreviewKeyDown) and finds the row under an element for CalcHitInfo.
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using DevExpress.Xpf.Grid.Native;

namespace DevExpress.Xpf.Grid
{
    public abstract class DataViewBase : Control
    {
        public static readonly DependencyProperty FocusedCellBorderTemplateProperty =
            DependencyProperty.Register(nameof(FocusedCellBorderTemplate), typeof(ControlTemplate), typeof(DataViewBase));

        public static readonly DependencyProperty FocusedRowHandleProperty =
            DependencyProperty.Register(nameof(FocusedRowHandle), typeof(int), typeof(DataViewBase),
                new PropertyMetadata(int.MinValue, OnFocusedRowHandleChanged));

        public event FocusedRowHandleChangedEventHandler FocusedRowHandleChanged;

        public ControlTemplate FocusedCellBorderTemplate
        {
            get => (ControlTemplate)GetValue(FocusedCellBorderTemplateProperty);
            set => SetValue(FocusedCellBorderTemplateProperty, value);
        }

        public int FocusedRowHandle
        {
            get => (int)GetValue(FocusedRowHandleProperty);
            set => SetValue(FocusedRowHandleProperty, value);
        }

        /// <summary>
        /// The grid whose View this is.
        /// </summary>
        internal GridControl Grid { get; set; }

        /// <summary>
        /// Moves the focus to the next row, if there is one.
        /// </summary>
        public void MoveNextRow()
        {
            if (Grid != null && Grid.IsValidRowHandle(FocusedRowHandle + 1))
            {
                FocusedRowHandle++;
            }
        }

        private static void OnFocusedRowHandleChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var view = (DataViewBase)d;
            object row = view.Grid?.GetRow((int)e.NewValue);
            view.FocusedRowHandleChanged?.Invoke(view,
                new FocusedRowHandleChangedEventArgs(row == null ? null : new RowData(row)));
            if (row != null)
            {
                view.Grid.CurrentItem = row;
            }
        }
    }

    public abstract class GridViewBase : DataViewBase
    {
        public static readonly DependencyProperty FocusedGroupRowBorderTemplateProperty =
            DependencyProperty.Register(nameof(FocusedGroupRowBorderTemplate), typeof(ControlTemplate), typeof(GridViewBase));

        public ControlTemplate FocusedGroupRowBorderTemplate
        {
            get => (ControlTemplate)GetValue(FocusedGroupRowBorderTemplateProperty);
            set => SetValue(FocusedGroupRowBorderTemplateProperty, value);
        }
    }

    public class TableView : GridViewBase
    {
        public static readonly DependencyProperty FocusedRowBorderTemplateProperty =
            DependencyProperty.Register(nameof(FocusedRowBorderTemplate), typeof(ControlTemplate), typeof(TableView));

        public TableView()
        {
            FormatConditions = new ObservableCollection<FormatCondition>();
        }

        public event ShowingEditorEventHandler ShowingEditor;

        public event CanSelectRowEventHandler CanSelectRow;

        public event CanUnselectRowEventHandler CanUnselectRow;

        public ControlTemplate FocusedRowBorderTemplate
        {
            get => (ControlTemplate)GetValue(FocusedRowBorderTemplateProperty);
            set => SetValue(FocusedRowBorderTemplateProperty, value);
        }

        public ObservableCollection<FormatCondition> FormatConditions { get; }

        /// <summary>
        /// The row handle and column of the grid row under the element; not in a row without a grid or a row.
        /// </summary>
        public TableViewHitInfo CalcHitInfo(DependencyObject d)
        {
            return Grid?.CalcHitInfo(d) ?? new TableViewHitInfo(null, int.MinValue, false);
        }

        /// <summary>
        /// Raises ShowingEditor; false when a handler cancels the editor.
        /// </summary>
        internal bool ShowEditor(GridColumn column, object row)
        {
            var e = new ShowingEditorEventArgs(column, row);
            ShowingEditor?.Invoke(this, e);
            return !e.Cancel;
        }

        /// <summary>
        /// Raises CanSelectRow; false when a handler refuses the row.
        /// </summary>
        internal bool AllowsSelecting(object row)
        {
            var e = new CanSelectRowEventArgs(row);
            CanSelectRow?.Invoke(this, e);
            return e.CanSelectRow;
        }

        /// <summary>
        /// The stand-in has no selection machinery; a derived view may supply a strategy.
        /// </summary>
        protected virtual SelectionStrategyBase CreateSelectionStrategy()
        {
            return null;
        }
    }

    public class TableViewHitInfo
    {
        public TableViewHitInfo(GridColumn column, int rowHandle, bool inRow)
        {
            Column = column;
            RowHandle = rowHandle;
            InRow = inRow;
        }

        public GridColumn Column { get; }

        public int RowHandle { get; }

        public bool InRow { get; }
    }

    public class FormatCondition : DependencyObject
    {
        public static readonly DependencyProperty ExpressionProperty =
            DependencyProperty.Register(nameof(Expression), typeof(string), typeof(FormatCondition));

        public static readonly DependencyProperty FieldNameProperty =
            DependencyProperty.Register(nameof(FieldName), typeof(string), typeof(FormatCondition));

        public static readonly DependencyProperty FormatProperty =
            DependencyProperty.Register(nameof(Format), typeof(DevExpress.Xpf.Core.ConditionalFormatting.Format), typeof(FormatCondition));

        public string Expression
        {
            get => (string)GetValue(ExpressionProperty);
            set => SetValue(ExpressionProperty, value);
        }

        public string FieldName
        {
            get => (string)GetValue(FieldNameProperty);
            set => SetValue(FieldNameProperty, value);
        }

        public DevExpress.Xpf.Core.ConditionalFormatting.Format Format
        {
            get => (DevExpress.Xpf.Core.ConditionalFormatting.Format)GetValue(FormatProperty);
            set => SetValue(FormatProperty, value);
        }
    }
}
