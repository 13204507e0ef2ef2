/*
 * A themed modal window whose ViewModel property is its DataContext as a
 * ReportSetupModalViewModel, or null for any other type.
 */
using System.Windows.Controls;
using DevExpress.Xpf.Core;
using MelreTec.ViewModel;

namespace MelreTec.View;

public partial class ReportSetupModalView : ThemedWindow
{
    public new ReportSetupModalViewModel ViewModel => DataContext as ReportSetupModalViewModel;

    public ReportSetupModalView()
    {
        InitializeComponent();
    }
}
