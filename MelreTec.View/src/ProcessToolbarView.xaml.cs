/*
 * Keeps the toolbar's right button group beside the left group while both fit, and moves it onto a
 * full-width second row when they do not. A click on the columns button is passed on through the
 * ColumnsClicked event, with the same event arguments.
 */
using System.Windows;
using System.Windows.Controls;

namespace MelreTec.View;

public partial class ProcessToolbarView : UserControl
{
    public ProcessToolbarView()
    {
        InitializeComponent();
    }

    public event RoutedEventHandler ColumnsClicked;

    private void ToolbarRoot_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        // Measuring with unlimited space gives the left group's natural width, not the width of
        // its current grid cell; the right group's size comes from the last layout pass.
        LeftGroup.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        double leftWidth = LeftGroup.DesiredSize.Width;
        double rightWidth = RightGroup.DesiredSize.Width;
        // Before the first layout ActualWidth is 0, so nothing wraps. With left 300, right 250 and
        // width 500, the right group goes to row 1, column 0, spanning both columns.
        bool wrap = ToolbarRoot.ActualWidth > 0 && leftWidth + rightWidth > ToolbarRoot.ActualWidth;
        int row = wrap ? 1 : 0;
        int column = wrap ? 0 : 1;
        int columnSpan = wrap ? 2 : 1;

        // When the group is already in place, its grid settings are left untouched.
        if (Grid.GetRow(RightGroup) == row
            && Grid.GetColumn(RightGroup) == column)
        {
            return;
        }
        Grid.SetRow(RightGroup, row);
        Grid.SetColumn(RightGroup, column);
        Grid.SetColumnSpan(RightGroup, columnSpan);
    }

    private void ColumnsButton_Click(object sender, RoutedEventArgs e)
    {
        ColumnsClicked?.Invoke(this, e);
    }
}
