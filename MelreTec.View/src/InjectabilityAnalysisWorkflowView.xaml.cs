namespace MelreTec.View
{
    /// <summary>
    /// Interaction logic for InjectabilityAnalysisWorkflowView.xaml
    /// </summary>
    public partial class InjectabilityAnalysisWorkflowView : WorkflowViewBase
    {
        public InjectabilityAnalysisWorkflowView()
        {
            InitializeComponent();
        }
    }
}
