/*
 * Switches the workflow between a graph view and an expanded details view, and passes list and pin
 * actions on to ProcessWorkflowViewModel. The details toggle changes panel heights, flips
 * _detailsExpanded and then asks the view model to redraw the current analysis graph, so the graph
 * is redrawn after each change of size. A left click on the details panel goes through the same
 * toolbar item as the toggle button. A double-click on a list item opens the summary modal, except
 * when the click lands inside a button within that item.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using DevExpress.Xpf.Bars;
using DevExpress.Xpf.Docking;
using MelreTec.Model;
using MelreTec.ViewModel;

namespace MelreTec.View;

public partial class ProcessWorkflowView : WorkflowViewBase
{
    /// <summary>
    /// False means the graph takes the remaining height and the details panel keeps a fixed 35-unit
    /// height.
    /// </summary>
    private bool _detailsExpanded;

    public new ProcessWorkflowViewModel ViewModel => DataContext as ProcessWorkflowViewModel;

    public ProcessWorkflowView()
    {
        InitializeComponent();
        // The details panel should start closed.
        _detailsExpanded = false;
    }
    private void cToggleDetails_ItemClick(object sender, ItemClickEventArgs e)
    {
        // Called on every click, in both directions, before the layout changes.
        ViewModel?.MarkAdditionalAnalysisOpened();
        ToggleDetailsView();
    }

    private void ToggleDetailsView()
    {
        // Collapsing the details brings the graph back at star height; expanding hides the graph
        // and gives the details panel all the height.
        if (_detailsExpanded)
        {
            GraphPanel.Visibility = Visibility.Visible;
            AuxillaryDetailsPanel.ItemHeight = new GridLength(35);
            GraphPanel.ItemHeight = new GridLength(1, GridUnitType.Star);
        }
        else
        {
            GraphPanel.Visibility = Visibility.Collapsed;
            AuxillaryDetailsPanel.ItemHeight = new GridLength(1, GridUnitType.Star);
            GraphPanel.ItemHeight = new GridLength(0, GridUnitType.Star);
        }
        // The flag is flipped only after the heights are set, so the next call takes the opposite
        // branch.
        _detailsExpanded = !_detailsExpanded;
        RefreshGraph();
    }
    private void RefreshGraph() => ViewModel?.RefreshCurrentAnalysisGraph();
    private void AuxillaryDetailsPanel_MouseDown(object sender, MouseButtonEventArgs e)
    {
        // PerformClick runs the toolbar item's handler, so the view model is told the same way as
        // for a button click.
        if (e.ChangedButton == MouseButton.Left) cToggleDetails.PerformClick();
    }

    private void ListBoxItem_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        // Double-clicks that start on a button inside the item are left to that button.
        if (IsInsideButton(e.OriginalSource as DependencyObject, sender as DependencyObject))
        {
            return;
        }
        // The modal is opened with a null argument.
        ViewModel.ShowSummaryModal(null);
    }

    private static bool IsInsideButton(DependencyObject element, DependencyObject stopAt)
    {
        // Walks up from the clicked element until it reaches the list item or the root, using the
        // visual tree for Visual elements and the logical tree for others, such as text content.
        for (DependencyObject current = element; current != null && current != stopAt;
             current = current is Visual
                    ? VisualTreeHelper.GetParent(current)
                    : LogicalTreeHelper.GetParent(current))
        {
            if (current is ButtonBase)
            {
                return true;
            }
        }
        return false;
    }

    private void PinSeries_Click(object sender, RoutedEventArgs e)
    {
        // Only elements whose DataContext is a MeasurementSummaryGroupData pin anything.
        if (sender is not FrameworkElement { DataContext: MeasurementSummaryGroupData group })
        {
            return;
        }
        // Marking the event handled stops it from bubbling further.
        e.Handled = true;
        ViewModel?.TogglePinnedSeries(group);
    }

    private void ChooseColumns_Click(object sender, RoutedEventArgs e)
    {
        MeasurementGridView.ToggleColumnChooser();
    }
}
