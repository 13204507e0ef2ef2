using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using MelreTec.ViewModel;

namespace MelreTec.View
{
    /// <summary>
    /// Code-behind for the embedded report preview panel. Owns the <see cref="ReportWebViewHost"/>
    /// that renders the composed HTML report from the local staging folder — so the preview, library
    /// PDF output, and express PDF output can be generated using the same browser path.
    /// Designed to be hosted by any report browser so the library and live workflows share the same
    /// preview behaviour.
    /// </summary>
    public partial class ReportPreviewView : UserControl
    {
        /// <summary>
        /// Host creates this once and keeps it for the control's lifetime, so preview and PDF
        /// export share one navigation lock and one generation counter.
        /// </summary>
        private ReportWebViewHost _host;

        // Preview PDFs are held in memory only (no disk file). The replaced one is kept alive
        // until the viewer has loaded its successor.
        private MemoryStream _previewPdf;
        private MemoryStream _replacedPreviewPdf;

        /// <summary>
        /// Fires when the user clicks Save PDF. The host window already owns the workflow
        /// (file dialogs, session state, status bar) so it stays the single source of truth.
        /// </summary>
        public event EventHandler SavePdfRequested;

        /// <summary>
        /// Fires when the user chooses Save report (copy into the report library) from the
        /// file menu. Handled by the window because it owns workflow and session state.
        /// </summary>
        public event System.EventHandler SaveReportRequested;

        /// <summary>
        /// Fires when the user chooses Open... from the file menu.
        /// </summary>
        public event System.EventHandler OpenReportRequested;

        /// <summary>
        /// Fires when the user chooses Edit report... from the file menu. The window opens the
        /// report editor for the active report.
        /// </summary>
        public event System.EventHandler EditDetailsRequested;

        /// <summary>
        /// The <see cref="ReportWebViewHost"/> over the WebView2 control that lives in the XAML,
        /// built lazily on first use, so report rendering goes through the same object the
        /// orchestrator works against.
        /// </summary>
        public ReportWebViewHost Host => _host ??= new ReportWebViewHost(ReportWebView);

        /// <summary>
        /// The report workflow view model bound as this control's DataContext.
        /// </summary>
        private MelreTec.ViewModel.ReportWorkflowViewModel ViewModel => DataContext as MelreTec.ViewModel.ReportWorkflowViewModel;

        public ReportPreviewView()
        {
            InitializeComponent();
            // Wiring waits for Loaded because the inherited DataContext is typically not yet
            // available in the constructor.
            Loaded += WireViewModel;
        }

        // --- report surface ---

        /// <summary>
        /// Renders the report staged in <paramref name="stagingFolder"/> (via the host's navigate
        /// flow) and shows it in the report viewer. Returns <c>true</c> on success and
        /// <c>false</c> if rendering failed and the failure was surfaced (so the caller can stop).
        /// </summary>
        public async Task<bool> ShowReportAsync(string stagingFolder)
        {
            try
            {
                SetStatus("Rendering preview…");

                // Preview output is the exact PDF the WebView2 HTML/CSS path renders; keep
                // it WPF-native by displaying pages from an in-memory stream.
                ShowPreviewPdf(await Host.NavigateToReportAsync(stagingFolder));
                return true;
            }
            catch (Microsoft.Web.WebView2.Core.WebView2RuntimeNotFoundException)
            {
                // Both report surfaces are collapsed so the explanation is the only thing visible
                // in the grid.
                ReportWebView.Visibility = Visibility.Collapsed;
                ReportPdfViewer.Visibility = Visibility.Collapsed;
                RuntimeErrorText.Visibility = Visibility.Visible;
                // WebView2's default not-found message names the exact runtime package, but a
                // Clariti rep just needs to know the fix: the runtime ships in the installer.
                RuntimeErrorText.Text =
                    "The Microsoft Edge WebView2 Runtime is required to preview reports "
                    + "but is not installed on this computer.\n\n"
                    + "It is included in the MelreTec Clariti installer; re-run the installer, "
                    + "or download the WebView2 Evergreen Runtime from Microsoft and try again.";
                return false;
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // OperationCanceledException is excluded from this catch, so a navigation
                // superseded by a newer one propagates to the caller instead of showing a failure
                // status.
                SetStatus("Report preview failed: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Exports the current report (the active WebView2/HTML report surface) to a PDF.
        /// </summary>
        public Task<bool> ExportPdfAsync(string pdfFilePath)
        {
            return Host.ExportPdfAsync(pdfFilePath);
        }

        private void ShowPreviewPdf(MemoryStream pdf)
        {
            // This releases the stream from two renders back. The one being replaced stays alive
            // because the viewer may still read from it until DocumentLoaded fires for its
            // successor.
            _replacedPreviewPdf?.Dispose();
            _replacedPreviewPdf = _previewPdf;
            _previewPdf = pdf;
            ReportPdfViewer.DocumentSource = pdf;
        }

        // Once the viewer has loaded the new document, the replaced preview's bytes are no longer
        // needed — release them.
        private void ReportPdfViewer_DocumentLoaded(object sender, RoutedEventArgs e)
        {
            _replacedPreviewPdf?.Dispose();
            _replacedPreviewPdf = null;
        }

        // Cancelling the event keeps the viewer's context menu from appearing at all.
        private void ReportPdfViewer_PopupMenuShowing(DependencyObject sender, DevExpress.Xpf.PdfViewer.PopupMenuShowingEventArgs e)
        {
            e.Cancel = true;
        }

        private void WireViewModel(object sender, RoutedEventArgs e)
        {
            if (this.ViewModel != null)
            {
                // Loaded can fire more than once, for example when the control is re-parented. The
                // handler is removed first so it is never subscribed twice.
                this.ViewModel.ActiveReportChanged -= this.ActiveReportChanged;
                this.ViewModel.ActiveReportChanged += this.ActiveReportChanged;
            }
        }

        private void ActiveReportChanged(object sender, EventArgs e)
        {
            // The scroll is deferred to Loaded priority so the ItemsControl has generated the tab
            // container for a newly added report. Run immediately, ContainerFromItem would return
            // null and the strip would not scroll.
            Dispatcher.BeginInvoke(
                DispatcherPriority.Loaded,
                new Action(ScrollActiveReportTabIntoView));
        }

        private void ScrollActiveReportTabIntoView()
        {
            OpenReport activeReport = this.ViewModel?.ActiveReport;
            if (activeReport == null)
            {
                return;
            }

            (ReportTabs.ItemContainerGenerator.ContainerFromItem(activeReport) as FrameworkElement)
                ?.BringIntoView();
        }

        /// <summary>Middle-clicking a report tab closes the report — the browser's tab gesture.</summary>
        private void ReportTab_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton != MouseButton.Middle)
            {
                return;
            }
            // Only a tab bound to an OpenReport item is closed. The event is then marked handled
            // so it goes no further.
            if (((FrameworkElement)sender).DataContext is OpenReport report)
            {
                this.ViewModel?.CloseReport(report);
                e.Handled = true;
            }
        }

        /// <summary>The report strip scrolls sideways with the wheel (it is a single row).</summary>
        private void ReportTabStrip_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            // Delta is typically 120 per wheel notch and negative when turning down. Subtracting
            // it moves the strip 120 units to the right per downward notch. Marking it handled
            // keeps the same turn from scrolling anything else.
            ReportTabStrip.ScrollToHorizontalOffset(ReportTabStrip.HorizontalOffset - e.Delta);
            e.Handled = true;
        }

        private void SavePdfButton_Click(object sender, RoutedEventArgs e)
        {
            SavePdfRequested?.Invoke(this, EventArgs.Empty);
        }

        // Prints the previewed PDF through the DevExpress PDF viewer's own print pipeline, after a
        // WinForms print dialog whose page-range fields are pre-filled with the whole document so
        // printing everything is one click.
        private void PrintButton_Click(object sender, RoutedEventArgs e)
        {
            // PageCount is zero until a preview document has been loaded into the viewer.
            int pageCount = ReportPdfViewer.PageCount;
            if (pageCount == 0)
            {
                SetStatus("There is no report to print.");
                return;
            }

            try
            {
                using (var printDialog = new System.Windows.Forms.PrintDialog
                {
                    UseEXDialog = true,
                    AllowSomePages = true,
                    AllowCurrentPage = true,
                })
                {
                    // The minimum and maximum bound the page numbers the dialog accepts. From and
                    // To are pre-filled with every page, so a 3-page report shows 1 to 3.
                    printDialog.PrinterSettings.MinimumPage = 1;
                    printDialog.PrinterSettings.MaximumPage = pageCount;
                    printDialog.PrinterSettings.FromPage = 1;
                    printDialog.PrinterSettings.ToPage = pageCount;
                    if (printDialog.ShowDialog() != System.Windows.Forms.DialogResult.OK)
                    {
                        return; // user cancelled the print dialog
                    }

                    ReportPdfViewer.Print(new DevExpress.Pdf.PdfPrinterSettings(printDialog.PrinterSettings), true);
                }
            }
            catch (Exception ex)
            {
                SetStatus("Print failed: " + ex.Message);
            }
        }

        private void SaveReportButton_Click(object sender, RoutedEventArgs e)
        {
            SaveReportRequested?.Invoke(this, EventArgs.Empty);
        }

        private void OpenReportButton_Click(object sender, RoutedEventArgs e)
        {
            OpenReportRequested?.Invoke(this, EventArgs.Empty);
        }

        private void EditDetailsButton_Click(object sender, RoutedEventArgs e)
        {
            EditDetailsRequested?.Invoke(this, EventArgs.Empty);
        }

        public void SetDocumentInfo(string reportTypeName, string statusLine)
        {
            ReportTypeChipText.Text = reportTypeName ?? string.Empty;
            // The chip is hidden for a null, empty or whitespace type name, so no empty border
            // shows.
            ReportTypeChip.Visibility = string.IsNullOrWhiteSpace(reportTypeName)
                ? Visibility.Collapsed
                : Visibility.Visible;
            SetStatus(statusLine);
        }

        public void SetStatus(string message)
        {
            DocumentStatusText.Text = message ?? string.Empty;
        }
    }
}
