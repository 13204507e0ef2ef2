using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace MelreTec.View
{
    /// <summary>
    /// Hosts the rendered report (HTML + CSS + local images) inside a WebView2 WPF surface.
    ///
    /// This implementation maps the staged report folder to a virtual host and loads its
    /// report.html. The HTML and CSS are real browser input for axis placement, styling, tables,
    /// cards, charts, repeated header/footer, and report typography. WebView2 prints that exact
    /// pipeline to a PDF stream.
    /// </summary>
    public class ReportWebViewHost
    {
        public const string VirtualHostName = "clariti.report";

        private readonly WebView2 _webView;
        private Task _initialization;
        private int _navigationGeneration;
        private readonly SemaphoreSlim _navigationLock = new SemaphoreSlim(1, 1);

        public ReportWebViewHost(WebView2 webView)
        {
            _webView = webView ?? throw new ArgumentNullException(nameof(webView));
        }

        public static string UserDataFolder
        {
            get
            {
                var root = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                return Path.Combine(root, "MelreTec Clariti", "WebView2");
            }
        }

        // Initialization is started once and shared; it is only restarted if a previous
        // attempt did not complete successfully.
        public Task InitializeAsync()
        {
            // A faulted or cancelled attempt is retried on the next call. An in-flight or
            // successful task is shared, so the core is created only once.
            if (_initialization == null || (_initialization.IsCompleted && !_initialization.IsCompletedSuccessfully))
            {
                _initialization = CreateCoreWebView2Async();
            }

            return _initialization;
        }

        private async Task CreateCoreWebView2Async()
        {
            // Keep WebView2's user-data folder in a per-user, Clariti-owned location under
            // LocalApplicationData.
            var environment = await CoreWebView2Environment.CreateAsync(userDataFolder: UserDataFolder);
            await _webView.EnsureCoreWebView2Async(environment);
            CoreWebView2Settings settings = _webView.CoreWebView2.Settings;
            settings.AreDefaultContextMenusEnabled = false;
            settings.AreDevToolsEnabled = false;
            settings.IsStatusBarEnabled = false;
            settings.AreBrowserAcceleratorKeysEnabled = false;
            settings.IsPasswordAutosaveEnabled = false;
            settings.IsGeneralAutofillEnabled = false;
        }

        /// <summary>
        /// Maps <paramref name="stagingFolder"/> to the virtual host after initialization, loads the
        /// report and returns the PDF produced by WebView2's print pipeline.
        /// </summary>
        public async Task<MemoryStream> NavigateToReportAsync(string stagingFolder)
        {
            // The generation is taken before awaiting initialization and the lock, so a newer call
            // marks every older waiting call as stale. Each stale call throws
            // OperationCanceledException at its next check.
            var generation = ++_navigationGeneration;
            await InitializeAsync();

            await _navigationLock.WaitAsync();
            try
            {
                ThrowIfSuperseded(generation);
                var core = _webView.CoreWebView2;
                // Deny keeps documents from other origins from loading the mapped folder's files.
                core.SetVirtualHostNameToFolderMapping(VirtualHostName, stagingFolder, CoreWebView2HostResourceAccessKind.Deny);

                // Completes on the navigation result or on a browser process failure; continuations
                // run asynchronously so they do not resume inside the runtime's callback.
                var navigationCompleted = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
                // TrySetResult lets whichever event arrives first decide the result. A later event
                // is ignored instead of throwing.
                void CoreNavigationCompleted(object sender, CoreWebView2NavigationCompletedEventArgs e) => navigationCompleted.TrySetResult(e.IsSuccess);
                void CoreProcessFailed(object sender, CoreWebView2ProcessFailedEventArgs e) => navigationCompleted.TrySetResult(false);

                core.NavigationCompleted += CoreNavigationCompleted;
                core.ProcessFailed += CoreProcessFailed;
                bool navigationSucceeded;
                try
                {
                    core.Navigate($"https://{VirtualHostName}/report.html");
                    navigationSucceeded = await navigationCompleted.Task;
                }
                finally
                {
                    // The handlers are detached in finally so they do not pile up across
                    // navigations or complete this call's source after it has returned.
                    core.NavigationCompleted -= CoreNavigationCompleted;
                    core.ProcessFailed -= CoreProcessFailed;
                }
                ThrowIfSuperseded(generation);
                if (!navigationSucceeded)
                {
                    throw new InvalidOperationException("The report preview failed to load.");
                }

                await WaitForFontsAsync(generation);
                ThrowIfSuperseded(generation);
                var pdf = await PrintToPdfStreamAsync();
                // A PDF rendered for a superseded navigation is disposed before throwing, so the
                // caller only receives the newest report's preview.
                if (generation != _navigationGeneration)
                {
                    pdf.Dispose();
                    ThrowIfSuperseded(generation);
                }

                return pdf;
            }
            finally
            {
                _navigationLock.Release();
            }
        }

        private void ThrowIfSuperseded(int generation)
        {
            if (generation != _navigationGeneration)
            {
                throw new OperationCanceledException("A newer report navigation superseded this one.");
            }
        }

        private async Task WaitForFontsAsync(int generation)
        {
            for (var attempt = 0; attempt < 100; attempt++)
            {
                ThrowIfSuperseded(generation);
                var status = await _webView.CoreWebView2.ExecuteScriptAsync("document.fonts.status");
                // ExecuteScriptAsync returns its result as JSON, so the string comes back quoted.
                // There are at most 100 polls of 50 ms, about 5 s, after which printing goes ahead
                // with whatever fonts are ready.
                if (status == "\"loaded\"")
                    return;

                await Task.Delay(50);
            }
        }

        /// <summary>
        /// Uses WebView2's native print-to-PDF path so exported output stays on the exact
        /// same report HTML/CSS render as the preview.
        /// </summary>
        public async Task<bool> ExportPdfAsync(string pdfFilePath)
        {
            // Export takes the same lock as navigation, so it never prints while another report is
            // being loaded.
            await _navigationLock.WaitAsync();
            try
            {
                return await PrintToPdfAsync(pdfFilePath);
            }
            finally
            {
                _navigationLock.Release();
            }
        }

        private Task<bool> PrintToPdfAsync(string pdfFilePath)
        {
            return _webView.CoreWebView2.PrintToPdfAsync(pdfFilePath, CreatePrintSettings());
        }

        /// <summary>
        /// Produces the same PDF as the save path directly into memory for the preview, avoiding
        /// any temp output needing cleanup.
        /// </summary>
        private async Task<MemoryStream> PrintToPdfStreamAsync()
        {
            using (var pdfStream = await _webView.CoreWebView2.PrintToPdfStreamAsync(CreatePrintSettings()))
            {
                if (pdfStream == null)
                {
                    throw new InvalidOperationException("The report preview could not be rendered.");
                }
                var pdf = new MemoryStream();
                await pdfStream.CopyToAsync(pdf);
                // The stream is rewound so the viewer reads it from the first byte. The copy is
                // needed because the runtime's stream is disposed by the using block.
                pdf.Position = 0;
                return pdf;
            }
        }

        private CoreWebView2PrintSettings CreatePrintSettings()
        {
            var printSettings = _webView.CoreWebView2.Environment.CreatePrintSettings();
            printSettings.Orientation = CoreWebView2PrintOrientation.Portrait;
            // Pages are 8.5 × 11 inch Letter with zero margins, so page layout is left to the
            // report's CSS. Browser headers and footers are off and backgrounds are on, so colored
            // elements print.
            printSettings.PageWidth = 8.5;
            printSettings.PageHeight = 11.0;
            printSettings.MarginTop = 0;
            printSettings.MarginBottom = 0;
            printSettings.MarginLeft = 0;
            printSettings.MarginRight = 0;
            printSettings.ShouldPrintBackgrounds = true;
            printSettings.ShouldPrintHeaderAndFooter = false;
            return printSettings;
        }
    }
}
