namespace MelreTec.View
{
    /// <summary>
    /// Interaction logic for IntrinsicAnalysisWorkflowView.xaml
    /// </summary>
    public partial class IntrinsicAnalysisWorkflowView : WorkflowViewBase
    {
        public IntrinsicAnalysisWorkflowView()
        {
            InitializeComponent();
        }
    }
}
