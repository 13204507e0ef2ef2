using System;
using System.Threading.Tasks;
using System.Windows;
using CommonServiceLocator;
using MelreTec.Common;
using MelreTec.Services;
using MelreTec.ViewModel;
using GaldeBex;

namespace MelreTec.View
{
    public partial class ReportWorkflowView : WorkflowViewBase
    {
        /// <summary>
        /// Null until the Orchestrator property first reads it.
        /// </summary>
        private ReportOrchestrator _orchestrator;

        // The report last shown in the preview.
        private OpenReport _shownReport;
        // The report whose preview is currently being built (if any).
        private OpenReport _showingReport;
        // True while a report compose is running on the worker.
        private bool _composing;

        /// <summary>
        /// Preview toolbar events are hooked once here. View-model wiring waits for Loaded, which
        /// is where DataContext is read.
        /// </summary>
        public ReportWorkflowView()
        {
            InitializeComponent();
            Loaded += WireViewModel;

            HtmlReportPreview.SavePdfRequested += HtmlReportPreview_SavePdfRequested;
            HtmlReportPreview.SaveReportRequested += HtmlReportPreview_SaveReportRequested;
            HtmlReportPreview.OpenReportRequested += HtmlReportPreview_OpenReportRequested;
            HtmlReportPreview.EditDetailsRequested += HtmlReportPreview_EditDetailsRequested;
        }

        /// <summary>
        /// Hides the base ViewModel. It returns null when DataContext is not a
        /// ReportWorkflowViewModel, so callers check for null.
        /// </summary>
        public new ReportWorkflowViewModel ViewModel
        {
            get { return DataContext as ReportWorkflowViewModel; }
        }

        // Created on first use.
        private ReportOrchestrator Orchestrator
        {
            get { return _orchestrator ?? (_orchestrator = new ReportOrchestrator()); }
        }

        /// <summary>
        /// Looked up from the service locator on every read, not cached.
        /// </summary>
        private static IBusyService BusyService
        {
            get { return ServiceLocator.Current.GetInstance<IBusyService>(); }
        }

        private void WireViewModel(object sender, EventArgs e)
        {
            if (ViewModel != null)
            {
                // Unhook first so a repeated Loaded can never hook twice.
                ViewModel.ActiveReportChanged -= ActiveReportChanged;
                ViewModel.ActiveReportChanged += ActiveReportChanged;

                // These delegates are reassigned on every Loaded, replacing the ones set before.
                ViewModel.BrowseForReportFile = () => Orchestrator.PromptForExistingReport();
                ViewModel.SaveReport = SaveReport;

                // Show a report that is already active but neither shown nor being shown.
                if (ViewModel.ActiveReport != null &&
                    ViewModel.ActiveReport != _shownReport &&
                    ViewModel.ActiveReport != _showingReport)
                {
                    // Not awaited. ShowActiveReportAsync catches exceptions inside its own try
                    // block.
                    ShowActiveReportAsync();
                }
            }
        }

        // When the shared active report changes, recompose.
        private void ActiveReportChanged(object sender, EventArgs e)
        {
            if (ViewModel == null) return;
            ShowActiveReportAsync();
        }

        // Composes the active report if it has no staging folder yet and loads it into the preview.
        private async Task ShowActiveReportAsync()
        {
            // Snapshot of the active report. Later checks compare against it because ActiveReport
            // can change across the awaits below.
            OpenReport report = ViewModel.ActiveReport;
            if (report == null) return;

            // Express export request: captured up front and cleared so it runs at most once.
            bool expressExport = report.IsExpressExportPending;
            report.IsExpressExportPending = false;

            // Marks this report as in flight so WireViewModel does not start a second show for it.
            _showingReport = report;
            try
            {
                // Compose on a worker so the UI thread stays responsive.
                if (report.StagingFolder == null)
                {
                    (bool composed, ComposedReport composedReport) =
                        await ComposeAsync(report.DatabaseFilePath);
                    // False means the busy service did not run the compose job.
                    if (!composed)
                    {
                        // The busy overlay refused the job; while a compose is running, keep
                        // the express export pending.
                        if (_composing)
                        {
                            // OR-ing keeps a pending flag that was set again meanwhile.
                            report.IsExpressExportPending |= expressExport;
                            return;
                        }

                        new DialogService().ShowWarning("Report", "Another operation is still in progress. Please wait for it to finish and try again.");
                        return;
                    }

                    // Stored on the report so later shows skip composing.
                    report.StagingFolder = composedReport.StagingFolder;
                }

                // The active report changed while composing: show the new one if it still
                // needs composing.
                if (ViewModel.ActiveReport != report)
                {
                    // Only a newly active report that still lacks a staging folder starts another
                    // show from here.
                    if (ViewModel.ActiveReport != null &&
                        ViewModel.ActiveReport.StagingFolder == null)
                    {
                        ShowActiveReportAsync();
                    }
                    return;
                }

                // False means the preview could not load the folder. The failure is reported only
                // while this report is still active.
                if (!await HtmlReportPreview.ShowReportAsync(report.StagingFolder))
                {
                    if (ViewModel.ActiveReport == report)
                        ViewModel.ReportRenderFailed(report);
                    return;
                }

                // The user may have switched reports while the preview loaded.
                if (ViewModel.ActiveReport != report)
                    return;

                HtmlReportPreview.SetDocumentInfo(report.ReportTypeDisplayName, report.StatusLine);
                // Set only after a successful load, so WireViewModel will try again for a report
                // that never finished showing.
                _shownReport = report;

                // Exports from the preview, so it runs only once the preview holds this report.
                if (expressExport)
                    await Orchestrator.ExpressExportAsync(HtmlReportPreview);
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                new DialogService().ShowError("Report", "Unable to build the report: " + ex.Message);
                ViewModel.ReportRenderFailed(report);
            }
            finally
            {
                // A newer call may have replaced the marker, so only this call's own marker is
                // cleared.
                if (ReferenceEquals(_showingReport, report))
                    _showingReport = null;
            }
        }

        /// <summary>
        /// Returns (false, null) when the busy service refuses the job.
        /// </summary>
        private async Task<(bool composed, ComposedReport report)> ComposeAsync(string dbPath)
        {
            ComposedReport composed = null;
            bool shown = await BusyService
                .RunAsync("Composing report…", async () =>
                {
                    // The flag brackets only the running compose. This lets ShowActiveReportAsync
                    // tell a refusal caused by a compose from a refusal caused by some other busy
                    // job.
                    _composing = true;
                    try
                    {
                        // Compose runs on the thread pool. The await resumes on the caller's
                        // context.
                        composed = await Task.Run(() => Orchestrator.Compose(dbPath));
                    }
                    finally
                    {
                        _composing = false;
                    }
                });
            return (shown, composed);
        }

        // -- Save -----------------------------------------------------------------------

        private bool SaveReport(OpenReport report)
        {
            // A null path returns false and leaves the report unchanged.
            string path = Orchestrator.SaveReportFile(report.DatabaseFilePath);
            if (path == null) return false;

            report.MarkSaved(path);
            // The preview status changes only when the saved report is the one being shown.
            if (ViewModel.ActiveReport == report)
                HtmlReportPreview.SetStatus(report.StatusLine);
            ViewModel.RefreshRecentReports();
            return true;
        }

        // -- Preview toolbar ----------------------------------------------------------

        private async void HtmlReportPreview_SavePdfRequested(object sender, EventArgs e)
        {
            // An async void handler, so exceptions are caught here rather than reaching the
            // dispatcher.
            try
            {
                await Orchestrator.SavePdfInteractiveAsync(HtmlReportPreview);
            }
            catch (Exception ex)
            {
                HtmlReportPreview.SetStatus("PDF export failed.");
                new DialogService().ShowErrorMessage(ex.Message);
            }
        }

        private void HtmlReportPreview_SaveReportRequested(object sender, EventArgs e)
        {
            OpenReport report = ViewModel?.ActiveReport;
            if (report != null)
                SaveReport(report);
        }

        private void HtmlReportPreview_OpenReportRequested(object sender, EventArgs e)
        {
            ViewModel?.OpenExistingReport();
        }

        private void HtmlReportPreview_EditDetailsRequested(object sender, EventArgs e)
        {
            ViewModel?.EditReportDetails();
        }
    }
}
