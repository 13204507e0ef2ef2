// Plain stand-in for the DevExpress WPF grid's row selection strategies. The stand-in grid has no
// selection machinery of its own, so these only keep their view; clearing unselects the grid's rows.
using System.Windows;

namespace DevExpress.Xpf.Grid.Native
{
    public abstract class SelectionStrategyBase
    {
        protected SelectionStrategyBase(DataViewBase view)
        {
            GridView = view;
        }

        /// <summary>
        /// The view this strategy selects rows for.
        /// </summary>
        protected DataViewBase GridView { get; }

        /// <summary>
        /// Unselects every row of the view's grid.
        /// </summary>
        public virtual void ClearSelection()
        {
            GridView.Grid?.UnselectAll();
        }

        public virtual void OnBeforeMouseLeftButtonDown(DependencyObject originalSource)
        {
        }
    }

    public class SelectionStrategyCheckBoxRow : SelectionStrategyBase
    {
        public SelectionStrategyCheckBoxRow(TableView view)
            : base(view)
        {
        }
    }
}
