// Plain stand-in for the DevExpress WPF grid's event arguments and handler types.
using System;
using System.ComponentModel;

namespace DevExpress.Xpf.Grid
{
    public delegate void FocusedRowHandleChangedEventHandler(object sender, FocusedRowHandleChangedEventArgs e);

    public delegate void ShowingEditorEventHandler(object sender, ShowingEditorEventArgs e);

    public delegate void CanSelectRowEventHandler(object sender, CanSelectRowEventArgs e);

    public delegate void CanUnselectRowEventHandler(object sender, CanUnselectRowEventArgs e);

    public delegate void ItemsSourceChangedEventHandler(object sender, ItemsSourceChangedEventArgs e);

    /// <summary>
    /// The data of one grid row.
    /// </summary>
    public class RowData
    {
        public RowData(object row)
        {
            Row = row;
        }

        public object Row { get; }
    }

    public class FocusedRowHandleChangedEventArgs : EventArgs
    {
        public FocusedRowHandleChangedEventArgs(RowData rowData)
        {
            RowData = rowData;
        }

        /// <summary>
        /// Null when no data row has the focus.
        /// </summary>
        public RowData RowData { get; }
    }

    public class ShowingEditorEventArgs : CancelEventArgs
    {
        public ShowingEditorEventArgs(GridColumn column, object row)
        {
            Column = column;
            Row = row;
        }

        public GridColumn Column { get; }

        public object Row { get; }
    }

    public class CanSelectRowEventArgs : EventArgs
    {
        public CanSelectRowEventArgs(object row)
        {
            Row = row;
            CanSelectRow = true;
        }

        public object Row { get; }

        public bool CanSelectRow { get; set; }
    }

    public class CanUnselectRowEventArgs : EventArgs
    {
        public CanUnselectRowEventArgs(object row)
        {
            Row = row;
            CanUnselectRow = true;
        }

        public object Row { get; }

        public bool CanUnselectRow { get; set; }
    }

    /// <summary>
    /// In this stub the arguments carry no data, while the DevExpress class also reports the old
    /// and the new items source.
    /// </summary>
    public class ItemsSourceChangedEventArgs : EventArgs
    {
    }
}
