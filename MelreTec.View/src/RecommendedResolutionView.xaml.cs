/*
 * A themed window that only loads its XAML.
 */
using DevExpress.Xpf.Core;

namespace MelreTec.View;

public partial class RecommendedResolutionView : ThemedWindow
{
    public RecommendedResolutionView()
    {
        InitializeComponent();
    }
}
