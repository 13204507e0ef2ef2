using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Win32;
using MelreTec.Services;
using GaldeBex;

namespace MelreTec.View
{
    /// <summary>
    /// Owns the report library workflow: composing the HTML file, previewing it in the
    /// <see cref="ReportPreviewView"/> WebView2 host, and exporting the final PDF. A single instance
    /// is shared by the live (post-run) and library (history) paths in the main window, so the
    /// preview panel behaves identically in both.
    ///
    /// Saving is two distinct operations: <see cref="SavePdfInteractiveAsync"/> renders the
    /// WebView2 preview to a PDF file, while <see cref="SaveReportFile"/> moves the report into the
    /// Clariti report library (a copy of the source <c>.sqlite</c>), from which the preview rebuilds
    /// and from which the data can be reopened later (e.g. for CSV export) even after the original
    /// source database is gone.
    /// </summary>
    public class ReportOrchestrator
    {
        private readonly ReportHtmlComposer _composer = new ReportHtmlComposer
        {
            ProductName = "Clariti",
            FooterBrand = "MelreTec Clariti",
        };

        /// <summary>
        /// Composes HTML + CSS + local images for a report into a dedicated staging folder and
        /// returns the resulting <see cref="ComposedReport"/>.
        /// </summary>
        public ComposedReport Compose(string dbFilePath)
        {
            var folder = ReportStaging.CreateStagingFolder();
            return _composer.ComposeToFolder(dbFilePath, folder);
        }

        /// <summary>
        /// Save-style workflow: prompts for the PDF destination in the default reports folder,
        /// exports the staged report from the full HTML/CSS pipeline, then opens the saved PDF in
        /// the user's default viewer.
        /// </summary>
        public Task SavePdfInteractiveAsync(ReportPreviewView preview)
        {
            return PromptAndExportPdfAsync(preview);
        }

        /// <summary>
        /// Express-export workflow: runs the same prompt-and-export path as
        /// <see cref="SavePdfInteractiveAsync"/>.
        /// </summary>
        public Task ExpressExportAsync(ReportPreviewView preview)
        {
            return PromptAndExportPdfAsync(preview);
        }

        /// <summary>
        /// Save PDF and express export both come here, so a change to this method affects both
        /// buttons.
        /// </summary>
        private static async Task PromptAndExportPdfAsync(ReportPreviewView preview)
        {
            var dialog = new SaveFileDialog
            {
                Filter = "PDF Files (*.pdf)|*.pdf",
                Title = "Save report as PDF",
                FileName = $"report_{DateTime.Now:MM_dd_yyyy_HH_mm_ss}.pdf",
                InitialDirectory = DefaultReportsFolder(),
            };
            // ShowDialog returns a nullable bool, and both false and null count as a cancel.
            if (dialog.ShowDialog() != true)
            {
                return; // user cancelled the file dialog
            }
            await ExportAndOpenAsync(preview, dialog.FileName);
        }

        private static async Task ExportAndOpenAsync(ReportPreviewView preview, string pdfPath)
        {
            preview.SetStatus("Exporting PDF…");
            var exported = await preview.ExportPdfAsync(pdfPath);
            // On failure nothing else runs: no signature fields are injected and nothing is
            // opened, because the file may not exist.
            if (!exported)
            {
                preview.SetStatus("PDF export failed.");
                return;
            }

            // Add the signature fields to the WebView2-rendered PDF.
            InjectSignatureFields(pdfPath, preview);

            // Injection has already rewritten the file by this point, so the viewer started below
            // opens the version that carries the signature fields.
            preview.SetStatus("Saved " + Path.GetFileName(pdfPath));
            try
            {
                // UseShellExecute must be true on .NET to open a document with its associated
                // application. With the default of false, the PDF path would be started as an
                // executable and fail.
                Process.Start(new ProcessStartInfo(pdfPath) { UseShellExecute = true });
            }
            catch (Exception)
            {
                // No registered PDF handler (or it could not start) — the file was still saved.
                preview.SetStatus(
                    $"Saved to {pdfPath} but no application is registered to open PDF files.");
            }
        }

        // Injects AcroForm signature fields into the saved PDF. Best-effort: if injection throws
        // (corrupt PDF, unsupported feature), the PDF was still successfully written by WebView2
        // and we just leave it without signature fields.
        private static void InjectSignatureFields(string pdfPath, ReportPreviewView preview)
        {
            try
            {
                // Every exception is caught here, so a failed injection never marks the export
                // itself as failed.
                GaldeBex.PdfSignatureFieldInjector.InjectSignatureFields(pdfPath);
            }
            catch (Exception ex)
            {
                System.Console.WriteLine("Signature field injection failed: " + ex.Message);
                preview.SetStatus("Saved (without signature fields): " + Path.GetFileName(pdfPath));
            }
        }

        // ------------------ save report (library copy) -------------------------

        /// <summary>
        /// Saves the report from <paramref name="reportDbPath"/> (typically a staging/library file)
        /// as its own <c>.rsrpt</c> file in the Clariti report library and records it as a recent
        /// report. Returns the saved path so the caller can refresh the preview against it, or
        /// <c>null</c> if the operation was cancelled or failed.
        /// </summary>
        public string SaveReportFile(string reportDbPath)
        {
            // A null, empty or missing source gives the same null result as a cancelled dialog,
            // after telling the user.
            if (string.IsNullOrEmpty(reportDbPath) || !File.Exists(reportDbPath))
            {
                new DialogService().ShowInformation("Save report", "There is no report to save.");
                return null;
            }

            // The default name uses underscores where colons or slashes would appear, since file
            // names cannot hold those. It includes seconds, so consecutive saves get distinct
            // default names.
            var dialog = new SaveFileDialog
            {
                Filter = "Clariti Report (*.rsrpt)|*.rsrpt",
                Title = "Save report",
                FileName = $"report_{DateTime.Now:MM_dd_yyyy_HH_mm_ss}{ReportStaging.ReportFileExtension}",
                InitialDirectory = DefaultReportsFolder(),
            };
            if (dialog.ShowDialog() != true)
            {
                return null;
            }

            try
            {
                // The dialog has already asked before replacing an existing file, so overwriting
                // is allowed. Without it, File.Copy throws when the name exists.
                File.Copy(reportDbPath, dialog.FileName, overwrite: true);
                // The file is recorded as recent only after the copy succeeds. Any exception skips
                // this step and returns null.
                RecentReportsStore.Add(dialog.FileName);
                return dialog.FileName;
            }
            catch (Exception ex)
            {
                new DialogService().ShowError(
                    "Save report",
                    "Unable to save the report file: " + ex.Message);
                return null;
            }
        }

        // ------------------ open & preview -------------------------

        // Report library filter: Clariti document plus, for transition, .sqlite backups.
        private const string ReportFileFilter =
            "Clariti Report (*.rsrpt)|*.rsrpt|SQLite Report (*.sqlite)|*.sqlite";

        /// <summary>
        /// Presents the system Open dialog so the user can pick a report previously saved from this
        /// library. Returns the chosen path, or <c>null</c> if the user cancelled.
        /// </summary>
        public string PromptForExistingReport()
        {
            var dialog = new OpenFileDialog
            {
                Filter = ReportFileFilter,
                Title = "Open report",
                InitialDirectory = DefaultReportsFolder(),
            };
            return dialog.ShowDialog() == true ? dialog.FileName : null;
        }

        private static string DefaultReportsFolder()
        {
            return ReportPaths.GetOrCreateDefaultReportsFolder();
        }
    }
}
