/*
 * Replaces the grid's check-box row selection strategy, when the base creates one, with a strategy
 * that ignores ClearSelection after a left press on any column other than the one headed
 * Selection.
 */
using DevExpress.Xpf.Grid;
using DevExpress.Xpf.Grid.Native;
using System.Windows;
using System.Windows.Controls;

namespace MelreTec.View
{
  public class TableViewEx : TableView
  {
    protected override SelectionStrategyBase CreateSelectionStrategy()
    {
      var strategy = base.CreateSelectionStrategy();
      if (strategy is SelectionStrategyCheckBoxRow)
      {
        strategy = new RowSelectionStrategyEx(this);
      }
      return strategy;
    }
  }

  public class RowSelectionStrategyEx : SelectionStrategyCheckBoxRow
  {
    /// <summary>
    /// Set on every left-button press and read by ClearSelection; it is false when the press hit no
    /// column.
    /// </summary>
    bool keepSelection = false;
    public RowSelectionStrategyEx(TableView view) : base(view)
    {
    }

    public override void ClearSelection()
    {
      if (!keepSelection) 
      {
        base.ClearSelection();
      }
    }

    public override void OnBeforeMouseLeftButtonDown(DependencyObject originalSource)
    {
      var hitInfo = (this.GridView as TableView).CalcHitInfo(originalSource);
      if (hitInfo.Column == null) {
        keepSelection = false;
        return;
      }
      // The header text is compared, so only a column captioned exactly Selection gets the base
      // press handling.
      if (hitInfo.Column.Header?.ToString() == "Selection") {
        base.OnBeforeMouseLeftButtonDown(originalSource);
      }
      keepSelection = (hitInfo.Column.Header?.ToString() != "Selection");
    }
  }
}
