/*
 * Drives the main window: it builds the workflow view models, keeps one ModuleDescription per
 * screen, and switches between them through the SelectedModule setter. That setter confirms before
 * leaving Data Analysis for Load, runs the guarded sub-page switch, sets the view visibility
 * flags, writes audit events and activates the module's screen. Data Processing and Data Analysis
 * are two sub-pages of one ProcessWorkflowViewModel, and AnalyzeNavigationEvent keeps the
 * selection in step when that view model changes page itself. The pipeline steps, Back text and
 * primary action are derived from the selected module and data state, and RefreshNavigationState
 * re-raises them after each change. License status is read at startup and again on RegisterEvent,
 * and it feeds the title, status bar and welcome screen.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using Caliburn.Micro;
using CommonServiceLocator;
using MelreTec.Events;
using MelreTec.Model;
using MelreTec.Repositories;
using MelreTec.Services;
using MelreTec.Common;
using MelreTec.ViewModel.DataSelectionWorkflow;
using MelreTec.ViewModel.FilterWorkflow;
using MelreTec.ViewModel.SummaryWorkflow;
using Action = System.Action;
using System.ComponentModel;
using System.Reflection;
using System.Security.Principal;
using GongSolutions.Wpf.DragDrop.Utilities;
using System.Diagnostics;
using RSLicensing.Common;

namespace MelreTec.ViewModel.Shell
{
    public class ShellViewModel : Conductor<IScreen>.Collection.OneActive,
        IHandle<ExitEvent>, IHandle<RegisterEvent>
    {
        private const string WELCOME_MODULE = "Welcome";
        public const string SELECT_MODULE = "Load";
        public const string DATA_PROCESSING_MODULE = "Data Processing";
        public const string DATA_ANALYSIS_MODULE = "Data Analysis";
        private const string REPORT_MODULE = "Report";

        /// <summary>
        /// These statics are computed once per process; userName tags every audit event this class
        /// writes.
        /// </summary>
        static string userName = Environment.UserName;
        static string machineName = Environment.MachineName;
        static string osVersion = Environment.OSVersion.ToString();
        /// <summary>
        /// A JSON object string with the machine name and OS version, sent as the extra data of the
        /// ApplicationStart audit event.
        /// </summary>
        static string additionalInfo = $"{{\"MachineName\":\"{machineName}\",\"OSVersion\":\"{osVersion}\"}}";

        /// <summary>
        /// Title of the module last navigated to; the SelectedModule setter reads it as the
        /// previous location before overwriting it.
        /// </summary>
        private string _navLocation;
        private bool _hasLoadedData;
        private string _statusMessage;
        private readonly ILicenseService _licenseService;
        private readonly IAuditRepository _auditRepository;
        private readonly IEventAggregator _eventAggregator;
        private readonly ModuleDescription[] _modules;
        private ModuleDescription _selectedModule;
        /// <summary>
        /// The last of Load, Data Processing or Data Analysis that was selected;
        /// ShowAnalysisClicked returns to it.
        /// </summary>
        private ModuleDescription _lastPipelineModule;
        /// <summary>
        /// True only while SwitchSubPage runs, so AnalyzeNavigationEvent ignores sub-page changes
        /// that the shell itself started.
        /// </summary>
        private bool _switchingSubPage;

        public event EventHandler CloseWindow;
        public event EventHandler<string> WorkflowViewRequired;

        #region Constructor

        public ShellViewModel( IEventAggregator eventAggregator )
        {
            _eventAggregator = eventAggregator;
            // Subscribing registers this instance for the ExitEvent and RegisterEvent handlers
            // below.
            _eventAggregator.Subscribe( this );

            _navLocation = WELCOME_MODULE;

            WelcomeViewModel = new WelcomeViewModel();
            // The concrete types are needed because the workflow constructors below take concrete
            // view models, not the interfaces.
            ApplicationMenuViewModel = ServiceLocator.Current.GetInstance<IApplicationMenuViewModel>() as ApplicationMenuViewModel;
            DataSelectionWorkflowViewModel = ServiceLocator.Current.GetInstance<IDataSelectionWorkflowViewModel>() as DataSelectionWorkflowViewModel;
            SummaryDataGridViewModel summaryDataGridViewModel = ServiceLocator.Current.GetInstance<ISummaryDataGridViewModel>() as SummaryDataGridViewModel;
            PlotConfigurationViewModel plotConfigurationViewModel = ServiceLocator.Current.GetInstance<IPlotConfigurationViewModel>() as PlotConfigurationViewModel;

            _auditRepository = ServiceLocator.Current.GetInstance<IAuditRepository>();

            IntrinsicSettingsViewModel intrinsicSettingsViewModel = new IntrinsicSettingsViewModel( eventAggregator );
            // The intrinsic and injectability workflows receive the same summary grid instance
            // that ProcessWorkflowViewModel gets below, so all three work on one summary.
            IntrinsicAnalysisWorkflowViewModel = new IntrinsicAnalysisWorkflowViewModel( eventAggregator, summaryDataGridViewModel, intrinsicSettingsViewModel );
            InjectionSettingsViewModel injectionSettingsViewModel = new InjectionSettingsViewModel( eventAggregator );
            InjectabilityAnalysisWorkflowViewModel = new InjectabilityAnalysisWorkflowViewModel( eventAggregator, injectionSettingsViewModel, summaryDataGridViewModel );

            IMeasurementDataGridViewModel measurementDataGridViewModel = ServiceLocator.Current.GetInstance<IMeasurementDataGridViewModel>();
            IFilterSettingsViewModel filterSettingsViewModel = ServiceLocator.Current.GetInstance<IFilterSettingsViewModel>();
            IReprocessSettingsViewModel reprocessSettingsViewModel = ServiceLocator.Current.GetInstance<IReprocessSettingsViewModel>();
            GraphViewModel graphViewModel = new GraphViewModel();
            IDataRepository _dataRepository = ServiceLocator.Current.GetInstance<IDataRepository>();

            _licenseService = ServiceLocator.Current.GetInstance<ILicenseService>();
            Busy = ServiceLocator.Current.GetInstance<IBusyService>();

            // Must be built after the intrinsic and injectability workflows, which it receives,
            // and before the report and express workflows, which receive it.
            ProcessWorkflowViewModel = new ProcessWorkflowViewModel( eventAggregator,
                    measurementDataGridViewModel as MeasurementDataGridViewModel,
                    summaryDataGridViewModel,
                    filterSettingsViewModel as FilterSettingsViewModel,
                    reprocessSettingsViewModel as ReprocessSettingsViewModel,
                    graphViewModel,
                    plotConfigurationViewModel,
                    IntrinsicAnalysisWorkflowViewModel,
                    InjectabilityAnalysisWorkflowViewModel,
                    Busy);
            ReportWorkflowViewModel = new ReportWorkflowViewModel( eventAggregator, _dataRepository, Busy, ProcessWorkflowViewModel, _auditRepository );
            // When the report workflow needs the analyze view, it raises WorkflowViewRequired with
            // the Data Processing title rather than changing SelectedModule.
            ReportWorkflowViewModel.EnsureAnalyzeView = () => WorkflowViewRequired?.Invoke( this, DATA_PROCESSING_MODULE );
            ReportWorkflowViewModel.GoToAnalysisCommand = ShowAnalysisClicked;
            ExpressExportViewModel = new ExpressWorkflowViewModel( eventAggregator, this, ProcessWorkflowViewModel );
            StartupTimingLog.Mark( "Workflow view models built" );

            // The Welcome module has no branch in the SelectedModule setter, so its visibility has
            // to be set here before the first selection.
            WelcomeViewIsVisible = true;
            DataSelectionWorkflowViewIsVisible = false;
            ProcessWorkflowViewIsVisible = false;
            ReportWorkflowViewIsVisible = false;

            // Data Processing and Data Analysis point to the same ProcessWorkflowViewModel and are
            // created with false, unlike the others; their IsEnabled is later driven by
            // DataSelectedEvent and UpdateDataAnalysisAvailability.
            _modules = new[]
            {
                new ModuleDescription( WELCOME_MODULE, WelcomeViewModel, true ),
                new ModuleDescription( SELECT_MODULE, DataSelectionWorkflowViewModel, true ),
                new ModuleDescription( DATA_PROCESSING_MODULE, ProcessWorkflowViewModel, false ),
                new ModuleDescription( DATA_ANALYSIS_MODULE, ProcessWorkflowViewModel, false ),
                new ModuleDescription( REPORT_MODULE, ReportWorkflowViewModel, true ),
            };

            // ModuleByTitle needs _modules to exist, so these lookups must follow the array.
            LoadModule = ModuleByTitle( SELECT_MODULE );
            DataProcessingModule = ModuleByTitle( DATA_PROCESSING_MODULE );
            DataAnalysisModule = ModuleByTitle( DATA_ANALYSIS_MODULE );
            ReportModule = ModuleByTitle( REPORT_MODULE );

            // Each step pairs a module with a number and label; its state and summary are passed
            // as delegates so they read live values, such as the current selection count, each
            // time they are called.
            PipelineSteps = new BindableCollection<PipelineStep>( new[]
            {
                new PipelineStep( this, LoadModule, 1, SELECT_MODULE,
                                    () => _hasLoadedData, () => "Data loaded", null,
                                    "Choose files", true ),
                new PipelineStep( this, DataProcessingModule, 2, "Process",
                                    () => ProcessWorkflowViewModel.IsAnyDataSelected,
                                    () => ProcessWorkflowViewModel.MeasurementDataGridViewModel.SelectedItems.Count + " selected",
                                    "Load files first",
                                    "Select segments", true ),
                new PipelineStep( this, DataAnalysisModule, 3, "Analyze",
                                    () => ReportWorkflowViewModel.CanCreateReport,
                                    () => ProcessWorkflowViewModel.PlotConfigurationViewModel.MeasurementSummaryGroupData.Count + " series",
                                    "Select series first",
                                    "Plot series", false ),
            } );

            // Runs the full setter for Welcome; PipelineSteps must already exist because the
            // setter ends in RefreshNavigationState, which iterates it.
            SelectedModule = _modules[0];
            SetupAppStatus( _licenseService );
            StartupTimingLog.Mark( "License checked" );

            // These handlers are attached after the first selection, so that selection cannot
            // trigger them.
            DataSelectionWorkflowViewModel.DataSelectionGridViewModel.DataSelected +=
                                            new EventHandler( DataSelectedEvent );
            ProcessWorkflowViewModel.PlotConfigurationViewModel.AnalysisAvailableEvent +=
                                            new EventHandler( AnalysisAvailableEvent );
            ProcessWorkflowViewModel.AnalyzeNavigation +=
                                            new EventHandler( AnalyzeNavigationEvent );
            ProcessWorkflowViewModel.PropertyChanged +=
                                            new PropertyChangedEventHandler( ProcessWorkflowPropertyChanged );
            // The welcome screen navigates only by setting SelectedModule, so its actions go
            // through the same guards and audit events as the menu.
            WelcomeViewModel.StartNewAnalysis = () => SelectedModule = LoadModule;
            WelcomeViewModel.OpenSavedReport = () => SelectedModule = ReportModule;
            WelcomeViewModel.OpenRecentReport = ( RecentReport recent ) =>
            {
                SelectedModule = ReportModule;
                // The report module is selected first so that the report view is active when the
                // file opens.
                ReportWorkflowViewModel.OpenReport( recent.FilePath );
            };
            ReportWorkflowViewModel.PropertyChanged += ReportWorkflowPropertyChanged;
            // Fills the recent list once now; later changes reach the welcome screen through
            // ReportWorkflowPropertyChanged.
            ReportWorkflowViewModel.RefreshRecentReports();
            UpdateWelcomeLicenseStatus();
            LogApplicationStartup();
        }

        protected override void OnViewAttached( object view, object context )
        {
            // The timing mark comes after the base call so it measures the view as fully attached.
            base.OnViewAttached( view, context );
            StartupTimingLog.Mark( "Shell view built" );
        }

        /// <summary>
        /// Shows the startup dialogs (recommended-resolution tip, what's-new)
        /// and saves the settings afterwards.
        /// </summary>
        public void InitializeStartupSettings()
        {
            // One-time resolution notice (shown until the user opts out).
            if ( !Properties.Settings.Default.DontShowRecommendedResolution )
            {
                RecommendedResolutionViewModel viewModel = new RecommendedResolutionViewModel();
                new WindowManager().ShowDialog( viewModel );
                // The checkbox value is stored as-is, so leaving it unchecked shows the notice
                // again at the next start.
                Properties.Settings.Default.DontShowRecommendedResolution = viewModel.DoNotShowAgainChecked;
            }

            // What's-new dialog appears until the user opts out for the installed version.
            var informationalVersion = AppVersionInfo.GetInformationalVersion();
            // The check compares against the version last opted out of, so installing a new
            // version shows the dialog again even after an earlier opt-out.
            if ( Properties.Settings.Default.NewFeaturesSeenVersion != informationalVersion )
            {
                NewFeaturesViewModel viewModel = new NewFeaturesViewModel( true );
                new WindowManager().ShowDialog( viewModel );

                if ( viewModel.DoNotShowAgainChecked )
                {
                    // Only an explicit opt-out records the version; closing the dialog otherwise
                    // leaves it due next time.
                    Properties.Settings.Default.NewFeaturesSeenVersion = informationalVersion;
                }
            }
            // One Save persists both dialogs' choices, and it runs even when neither dialog was
            // shown.
            Properties.Settings.Default.Save();
        }

        #endregion

        #region AnalyzeClicked filter and switching
        private void SetupAppStatus( ILicenseService licenseService )
        {
            int daysRemaining = 0;
            string userMessage = "";
            string salesPersonMessage = "";
            string statusTraceMessage = "";
            int numSavedSeriesPlots = -1;    // -1 if none

            // The out values are the remaining days and messages; only runType and daysRemaining
            // are used in this method.
            RunTypes runType = licenseService.GetLicenseStatus( out daysRemaining, out userMessage,
                                            out salesPersonMessage, out numSavedSeriesPlots );

            // The file could not be read at all; surface the service message verbatim.
            LicenseStatusMessage = licenseService.LicenseFileAccessMessage;
            LicenseStatusTitle = licenseService.LicenseFileAccessTitle;

            // Show the access state in the title instead of the remaining days.
            if ( !string.IsNullOrEmpty( LicenseStatusMessage ) )
            {
                // Only the exact title "License file in use" gets its own suffix; any other access
                // title is reported as an access error.
                statusTraceMessage = LicenseStatusTitle == "License file in use"
                    ? "(License file in use)"
                    : "(License file access error)";
            }
            else if ( runType != RunTypes.Full )
            {
                // The enum name and days go into the suffix, e.g. runType NotAuthorized with 0
                // days gives "(NotAuthorized - 0 days remaining)"; a Full license with no access
                // message leaves the suffix empty.
                statusTraceMessage = "(" + runType + " - " + daysRemaining + " days remaining" + ")";
            }

            // A key bound to another PC gets its own guidance message.
            if ( string.IsNullOrEmpty( LicenseStatusMessage )
                && licenseService.IsRegisteredToOtherComputer )
            {
                // A file access message takes precedence over this one, because the check requires
                // an empty LicenseStatusMessage.
                LicenseStatusTitle = "License registered to another computer";
                LicenseStatusMessage = "This license was registered to a different computer. " +
                    "Send the ID shown in the License window to MelreTec for a new key.";
            }

            // Every run type other than NotAuthorized counts as licensed, so an expiring license
            // still allows navigation.
            IsLicensed = ( runType != RunTypes.NotAuthorized );

            // Prefer the informational version attribute; fall back to the assembly version.
            string assemblyVersion = Assembly.GetEntryAssembly()
                .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion ?? "";
            if ( string.IsNullOrEmpty( assemblyVersion ) )
            {
                // The entry assembly's version number is used when no informational version is
                // present.
                assemblyVersion = Assembly.GetEntryAssembly().GetName().Version.ToString();
            }
            // With no status suffix the title ends in a trailing space.
            DisplayName = "MelreTec Clariti " + assemblyVersion + " " + statusTraceMessage;
            string adminStatus = IsRunAsAdministrator() ? "Running as Administrator" : "Not running as Administrator";
            // The backing field is set directly, so the StatusMessage change is raised explicitly
            // below.
            _statusMessage = $"Welcome to MelreTec Clariti {assemblyVersion} {statusTraceMessage} | {adminStatus}";
            NotifyOfPropertyChange( "DisplayName" );
            NotifyOfPropertyChange("StatusMessage");
            NotifyOfPropertyChange( "LicenseStatusMessage" );
            NotifyOfPropertyChange( "LicenseStatusTitle" );
        }

        // A license file access problem is not shown as an expired license.
        private void UpdateWelcomeLicenseStatus()
        {
            // A non-empty license message means there is a file access or other-computer problem
            // to show instead of an expired notice.
            bool hasAccessBanner = !string.IsNullOrEmpty( LicenseStatusMessage );

            WelcomeViewModel.LicenseFileAccessTitle = LicenseStatusTitle;
            WelcomeViewModel.LicenseFileAccessMessage = LicenseStatusMessage;
            // For example, NotAuthorized with an access error gives false here, so only the access
            // banner shows; NotAuthorized with no message gives true.
            WelcomeViewModel.IsLicenseExpired = !IsLicensed && !hasAccessBanner;

            // Navigation from the welcome screen is gated on the license.
            WelcomeViewModel.CanNavigate = IsLicensed;
        }

        private void ReportWorkflowPropertyChanged( object sender, PropertyChangedEventArgs e )
        {
            if ( e.PropertyName == nameof( ReportWorkflowViewModel.RecentReports ) )
            {
                // Copies at most RecentReportLimit entries into a new list, so the welcome screen
                // gets its own shortened list.
                WelcomeViewModel.RecentReports = ReportWorkflowViewModel.RecentReports.Take( WelcomeViewModel.RecentReportLimit ).ToList();
            }
        }

        // True when the current process token has BUILTIN\Administrators role enabled.
        private bool IsRunAsAdministrator()
        {
            // Checks the process's current Windows identity, so the result reflects how this
            // process was started.
            WindowsIdentity identity = WindowsIdentity.GetCurrent();
            WindowsPrincipal principal = new WindowsPrincipal( identity );
            return principal.IsInRole( WindowsBuiltInRole.Administrator );
        }

        private void DataSelectedEvent( object sender, EventArgs e )
        {
            // A null EventArgs is treated as cleared data and anything else as newly loaded data.
            _hasLoadedData = e != null;
            if ( _hasLoadedData )
            {
                // Loading new data marks the later completed steps as stale.
                foreach ( PipelineStep s in PipelineSteps.Skip( 1 ).Where( s => s.IsDone ) ) s.IsStale = true;
            }
            // Data Processing is enabled exactly while data is loaded; Data Analysis depends on
            // the selected module as well.
            DataProcessingModule.IsEnabled = _hasLoadedData;
            UpdateDataAnalysisAvailability();
            RefreshNavigationState();
        }

        private void ProcessWorkflowPropertyChanged( object sender, PropertyChangedEventArgs e )
        {
            // Only IsAnyDataSelected matters here, since it feeds both Data Analysis availability
            // and the Process step state.
            if ( e.PropertyName == nameof( ProcessWorkflowViewModel.IsAnyDataSelected ) )
            {
                UpdateDataAnalysisAvailability();
                RefreshNavigationState();
            }
        }

        // Data Analysis stays within reach once the Data Processing segments are in hand.
        private void UpdateDataAnalysisAvailability()
        {
            // For example, with Data Processing selected, data loaded and one segment selected,
            // this gives true; with Load selected it gives false even with data loaded, and while
            // Data Analysis is selected it stays true.
            DataAnalysisModule.IsEnabled = ReferenceEquals( _selectedModule, DataAnalysisModule )
                || ( ReferenceEquals( _selectedModule, DataProcessingModule )
                     && _hasLoadedData && ProcessWorkflowViewModel.IsAnyDataSelected )
                || ( ReferenceEquals( _selectedModule, ReportModule )
                     && _hasLoadedData && ProcessWorkflowViewModel.IsHide );
        }

        private ModuleDescription ModuleByTitle( string title )
        {
            // First throws if no title matches; only the constant titles in _modules are passed
            // in.
            return _modules.First( m => m.ModuleTitle == title );
        }

        public ModuleDescription LoadModule { get; private set; }
        public ModuleDescription DataProcessingModule { get; private set; }
        public ModuleDescription DataAnalysisModule { get; private set; }
        public ModuleDescription ReportModule { get; private set; }

        /// <summary>
        /// Raised by the plot configuration when analysis output changes; it updates the report
        /// command and the navigation properties that depend on CanCreateReport.
        /// </summary>
        private void AnalysisAvailableEvent( object sender, EventArgs e )
        {
            // Refreshes the report command; the selected module does not change.
            ReportWorkflowViewModel.RefreshCreateReportAvailability();
            RefreshNavigationState();
        }

        /// <summary>
        /// This setter raises no change notification, so Handle(RegisterEvent) raises it after
        /// SetupAppStatus.
        /// </summary>
        public bool IsLicensed { get; set; }

        public string LicenseStatusMessage { get; private set; }
        public string LicenseStatusTitle { get; private set; }

        public IBusyService Busy { get; }
        public ICommand CancelBusyCommand
        {
            get
            {
                // Cancelling is delegated entirely to the busy service.
                return CommandCache.GetOrCreate(this, "CancelBusyCommand", _ => Busy.RequestCancel());
            }
        }

        public bool WelcomeViewIsVisible { get; set; }

        public bool DataSelectionWorkflowViewIsVisible { get; set; }

        public bool ProcessWorkflowViewIsVisible { get; set; }

        public bool ReportWorkflowViewIsVisible { get; set; }

        public WelcomeViewModel WelcomeViewModel { get; set; }

        public ApplicationMenuViewModel ApplicationMenuViewModel { get; private set; }

        public DataSelectionWorkflowViewModel DataSelectionWorkflowViewModel { get; private set; }

        public IntrinsicAnalysisWorkflowViewModel IntrinsicAnalysisWorkflowViewModel { get; private set; }

        public InjectabilityAnalysisWorkflowViewModel InjectabilityAnalysisWorkflowViewModel { get; private set; }

        public ProcessWorkflowViewModel ProcessWorkflowViewModel { get; set; }

        public ReportWorkflowViewModel ReportWorkflowViewModel { get; set; }

        public ExpressWorkflowViewModel ExpressExportViewModel { get; set; }


        /// <summary>
        /// Private and used only within the shell, holding the title of the current location.
        /// </summary>
        private string CurrentNavLocation
        {
            get => _navLocation;

            set
            {
                _navLocation = value;
                NotifyOfPropertyChange( () => CurrentNavLocation );
            }
        }

        public string StatusMessage
        {
            get => _statusMessage;
            set
            {
                _statusMessage = value;
                NotifyOfPropertyChange( () => StatusMessage );
            }
        }

        public void Handle( ExitEvent message )
        {
            // Closing is left to whatever subscribes to CloseWindow; the event args are null.
            CloseWindow( this, null );
        }
        #endregion

        #region EventHandlers
        public ModuleDescription SelectedModule
        {
            get => _selectedModule;
            set
            {
                // Moving from Data Analysis back to Load requires user confirmation,
                // since unsaved series might be lost.
                string previousLocation = CurrentNavLocation;
                // Confirmation is needed only for a direct move from Data Analysis to Load; going
                // through Back visits Data Processing first.
                if ( previousLocation == DATA_ANALYSIS_MODULE &&
                     value != null && value.ModuleTitle == SELECT_MODULE )
                {
                    bool confirmed = new DialogService().ConfirmWarning(
                        "Switch module?",
                        "Any unsaved series might be lost.",
                        "Continue",
                        "Cancel" );
                    if ( !confirmed )
                    {
                        // _selectedModule has not changed yet, so re-raising the property makes
                        // the bound selector fall back to the current module.
                        RestoreModuleSelection();
                        return;
                    }
                }

                // Entering Analyze requires the Proceed to Analysis precondition;
                // a failed precondition keeps the user on Process. Moving to any
                // module other than Analyze or Report returns to Data Processing.
                if ( value != null && value.ModuleTitle == DATA_ANALYSIS_MODULE && !ProcessWorkflowViewModel.IsHide )
                {
                    if ( !SwitchSubPage( true ) )
                    {
                        RestoreModuleSelection();
                        return;
                    }
                }
                else if ( value != null
                          && value.ModuleTitle != DATA_ANALYSIS_MODULE
                          && value.ModuleTitle != REPORT_MODULE
                          && ProcessWorkflowViewModel.IsHide )
                {
                    // The result is ignored because returning to Data Processing always reports
                    // success.
                    SwitchSubPage( false );
                }

                // The wait cursor stays until the end of the setter, covering view activation and
                // audit writes.
                Mouse.OverrideCursor = Cursors.Wait;

                if ( value != null )
                {
                    CurrentNavLocation = value.ModuleTitle;
                }

                // The new module is stored only after the guards have passed, so a cancelled or
                // failed switch leaves the previous selection untouched.
                _selectedModule = value;

                if ( _selectedModule != null )
                {
                    if ( value.ModuleTitle == SELECT_MODULE )
                    {
                        WelcomeViewIsVisible = false;
                        DataSelectionWorkflowViewIsVisible = true;
                        ProcessWorkflowViewIsVisible = false;
                        ReportWorkflowViewIsVisible = false;
                        // Each visible module writes an audit event; Welcome selections write
                        // none.
                        _auditRepository.AddAuditEvent( "LoadClicked", userName, "User clicked the Load Glyph.", null );
                    }
                    if ( value.ModuleTitle == DATA_PROCESSING_MODULE ||
                         value.ModuleTitle == DATA_ANALYSIS_MODULE )
                    {
                        WelcomeViewIsVisible = false;
                        DataSelectionWorkflowViewIsVisible = false;
                        ProcessWorkflowViewIsVisible = true;
                        ReportWorkflowViewIsVisible = false;
                        _auditRepository.AddAuditEvent( "AnalyzeClicked", userName, "User clicked the " + value.ModuleTitle + " Glyph.", null );
                    }
                    if ( value.ModuleTitle == REPORT_MODULE )
                    {
                        WelcomeViewIsVisible = false;
                        DataSelectionWorkflowViewIsVisible = false;
                        ProcessWorkflowViewIsVisible = false;
                        ReportWorkflowViewIsVisible = true;
                        _auditRepository.AddAuditEvent( "ReportClicked", userName, "User clicked the Report Glyph.", null );
                    }
                    NotifyWorkflowViewVisibility();

                    // Data Processing and Data Analysis share ProcessWorkflowViewModel,
                    // so moving between them does not recycle the view.
                    if ( !( IsProcessModule( previousLocation ) && IsProcessModule( value.ModuleTitle )
                            && previousLocation != value.ModuleTitle ) )
                    {
                        WorkflowViewRequired?.Invoke( this, _selectedModule.ModuleTitle );
                        // ActivateItem comes from the Caliburn OneActive conductor, which
                        // deactivates the previously active screen.
                        ActivateItem( _selectedModule.ModuleItem );
                    }
                }

                // This must run after _selectedModule is set, since it records that module as the
                // last pipeline position.
                TrackPipelinePosition();
                // Raise the visibility notifications again after the view-required
                // handlers have run.
                NotifyWorkflowViewVisibility();

                NotifyOfPropertyChange( () => SelectedModule );
                // Availability is recomputed after the change because it depends on which module
                // is now selected.
                UpdateDataAnalysisAvailability();
                RefreshNavigationState();
                Mouse.OverrideCursor = null;
            }
        }
        #endregion

        #region AnalyzeClicked filter and switching

        private static bool IsProcessModule( string moduleTitle )
        {
            // Both titles map to the shared ProcessWorkflowViewModel.
            return moduleTitle == DATA_PROCESSING_MODULE || moduleTitle == DATA_ANALYSIS_MODULE;
        }

        private static bool IsPipelineModule( string moduleTitle )
        {
            // Welcome and Report are outside the Load, Process, Analyze pipeline.
            return moduleTitle == SELECT_MODULE || IsProcessModule( moduleTitle );
        }

        #endregion

        #region AnalyzeClicked filter and switching

        public BindableCollection<PipelineStep> PipelineSteps { get; private set; }


        private void TrackPipelinePosition()
        {
            // Welcome, Report and null selections leave the last pipeline position and the stale
            // flags unchanged.
            if ( _selectedModule == null || !IsPipelineModule( _selectedModule.ModuleTitle ) )
            {
                return;
            }

            _lastPipelineModule = _selectedModule;
            // The match is by reference on the module, so a step is found only for Load, Data
            // Processing and Data Analysis.
            PipelineStep step = PipelineSteps.FirstOrDefault( s => ReferenceEquals( s.Module, _selectedModule ) );
            // Visiting a step clears the stale mark that DataSelectedEvent set when new data
            // arrived.
            if ( step != null ) step.IsStale = false;
        }

        public bool IsAnalysisMode
        {
            get
            {
                return _selectedModule != null && IsPipelineModule( _selectedModule.ModuleTitle );
            }
        }

        public bool IsReportsMode
        {
            get
            {
                // True only for the Report module; Welcome makes both this and IsAnalysisMode
                // false, which hides the navigation header.
                return _selectedModule == ReportModule;
            }
        }

        public bool IsNavHeaderVisible => IsAnalysisMode || IsReportsMode;
        public bool IsWorkflowActionsVisible => IsAnalysisMode;

        public bool IsBackVisible
        {
            get
            {
                // Back is offered on Data Processing and Data Analysis, but not on Load.
                return IsAnalysisMode && !ReferenceEquals( _selectedModule, LoadModule );
            }
        }

        public string BackActionText
        {
            get
            {
                // Every module except Data Analysis gets the Load text; it is only visible on Data
                // Processing and Data Analysis.
                return ReferenceEquals( _selectedModule, DataAnalysisModule )
                    ? "‹ Back to Process" : "‹ Back to Load";
            }
        }

        public string PrimaryActionText
        {
            get
            {
                if ( ReferenceEquals( _selectedModule, LoadModule ) ) return "Continue to Process";
                if ( ReferenceEquals( _selectedModule, DataProcessingModule ) ) return "Proceed to Analyze";
                // Data Analysis, and any module outside the pipeline, falls through to the report
                // action.
                return "Create report…";
            }
        }

        public bool IsPrimaryActionEnabled
        {
            get
            {
                // For example, on Load with no data loaded this gives false, so RunPrimaryAction
                // does nothing.
                if ( ReferenceEquals( _selectedModule, LoadModule ) ) return _hasLoadedData;
                if ( ReferenceEquals( _selectedModule, DataProcessingModule ) ) return ProcessWorkflowViewModel.IsAnyDataSelected;
                return ReportWorkflowViewModel.CanCreateReport;
            }
        }

        public string PrimaryActionHint
        {
            get
            {
                if ( ReferenceEquals( _selectedModule, LoadModule ) ) return "Select at least one file.";
                if ( ReferenceEquals( _selectedModule, DataProcessingModule ) ) return "Select at least one series.";
                return "Plot at least one series.";
            }
        }

        public ICommand ShowAnalysisClicked
        {
            get
            {
                return CommandCache.GetOrCreate(
                    this,
                    "ShowAnalysisClicked",
                    _ =>
                    {
                        // Does nothing while a pipeline module is already shown; otherwise it
                        // returns to the last pipeline module, or to Load if none was visited yet.
                        if ( IsAnalysisMode ) return;
                        // The report workflow uses this same command as its go-to-analysis action.
                        SelectedModule = _lastPipelineModule ?? LoadModule;
                    } );
            }
        }

        public ICommand ShowReportsClicked
        {
            get
            {
                return CommandCache.GetOrCreate(
                    this,
                    "ShowReportsClicked",
                    _ =>
                    {
                        if ( IsReportsMode ) return;
                        SelectedModule = ReportModule;
                    } );
            }
        }

        public ICommand BackClicked
        {
            get
            {
                return CommandCache.GetOrCreate(
                    this,
                    "BackClicked",
                    _ =>
                    {
                        // Each Back goes one step back; on Load or outside the pipeline it does
                        // nothing.
                        if ( ReferenceEquals( _selectedModule, DataAnalysisModule ) )
                        {
                            SelectedModule = DataProcessingModule;
                        }
                        else if ( ReferenceEquals( _selectedModule, DataProcessingModule ) )
                        {
                            SelectedModule = LoadModule;
                        }
                    } );
            }
        }

        public ICommand PrimaryActionClicked
        {
            get
            {
                return CommandCache.GetOrCreate(
                    this,
                    "PrimaryActionClicked",
                    _ => RunPrimaryAction() );
            }
        }

        private void RunPrimaryAction()
        {
            // The same enabled check as the binding, so a command invoked while disabled has no
            // effect.
            if ( !IsPrimaryActionEnabled ) return;

            if ( ReferenceEquals( _selectedModule, LoadModule ) )
            {
                SelectedModule = DataProcessingModule;
            }
            else if ( ReferenceEquals( _selectedModule, DataProcessingModule ) )
            {
                // Hands off to Analyze — the switch runs the guarded
                // Proceed-to-Analysis precondition.
                SelectedModule = DataAnalysisModule;
            }
            else
            {
                // The Report module is selected only when a report was actually created.
                bool created = ReportWorkflowViewModel.CreateNewReport();
                if ( created )
                {
                    SelectedModule = ReportModule;
                }
            }
        }

        /// <summary>
        /// The navigation properties are computed getters with no notifications of their own, so
        /// each change that affects them has to raise them all here.
        /// </summary>
        private void RefreshNavigationState()
        {
            NotifyOfPropertyChange( () => IsAnalysisMode );
            NotifyOfPropertyChange( () => IsReportsMode );
            NotifyOfPropertyChange( () => IsNavHeaderVisible );
            NotifyOfPropertyChange( () => IsWorkflowActionsVisible );
            NotifyOfPropertyChange( () => IsBackVisible );
            NotifyOfPropertyChange( () => BackActionText );
            NotifyOfPropertyChange( () => PrimaryActionText );
            NotifyOfPropertyChange( () => IsPrimaryActionEnabled );
            NotifyOfPropertyChange( () => PrimaryActionHint );
            foreach ( PipelineStep step in PipelineSteps )
            {
                // Each pipeline step re-reads its delegates to update its state.
                step.Refresh();
            }
        }

        private bool SwitchSubPage( bool toAnalysis )
        {
            _switchingSubPage = true;
            try
            {
                if ( toAnalysis )
                {
                    // The precondition result is returned, so the setter can stay on Data
                    // Processing when it fails.
                    return ProcessWorkflowViewModel.TryProceedToAnalysis();
                }

                ProcessWorkflowViewModel.ReturnToDataProcessing();
                return true;
            }
            finally
            {
                // The finally block clears the flag even if the page switch throws, so
                // AnalyzeNavigationEvent is not left blocked.
                _switchingSubPage = false;
            }
        }

        private void RestoreModuleSelection()
        {
            // Only notifications are raised; nothing is assigned, because the stored selection
            // never changed.
            NotifyOfPropertyChange( () => SelectedModule );
            RefreshNavigationState();
        }

        /// <summary>
        /// The visibility properties are plain auto-properties, so their changes are raised here.
        /// </summary>
        private void NotifyWorkflowViewVisibility()
        {
            NotifyOfPropertyChange( () => WelcomeViewIsVisible );
            NotifyOfPropertyChange( () => DataSelectionWorkflowViewIsVisible );
            NotifyOfPropertyChange( () => ProcessWorkflowViewIsVisible );
            NotifyOfPropertyChange( () => ReportWorkflowViewIsVisible );
        }

        private void AnalyzeNavigationEvent( object sender, EventArgs e )
        {
            if ( _switchingSubPage )
            {
                return;
            }

            // The process view model's current page decides which module should be selected.
            ModuleDescription subPageModule = ProcessWorkflowViewModel.IsHide
                                               ? DataAnalysisModule
                                               : DataProcessingModule;
            if ( ReferenceEquals( _selectedModule, subPageModule ) )
            {
                return;
            }

            // The field is set directly, so this skips the setter's confirmation, audit event,
            // visibility changes and view activation, since the process view is already showing.
            _selectedModule = subPageModule;
            CurrentNavLocation = subPageModule.ModuleTitle;
            TrackPipelinePosition();
            NotifyOfPropertyChange( () => SelectedModule );
            UpdateDataAnalysisAvailability();
            RefreshNavigationState();
        }
        #endregion

        public void Handle( RegisterEvent message )
        {
            // A registration can change the license state, so the title, status and welcome banner
            // are rebuilt.
            SetupAppStatus( _licenseService );
            NotifyOfPropertyChange( () => IsLicensed );
            NotifyOfPropertyChange( () => LicenseStatusMessage );
            NotifyOfPropertyChange( () => LicenseStatusTitle );
            UpdateWelcomeLicenseStatus();
        }

        private void LogApplicationStartup()
        {
            try
            {
                // Logged at the end of the constructor, after the license status is set up.
                _auditRepository.AddAuditEvent( "ApplicationStart", userName, "Application started", additionalInfo );
            }
            catch (Exception ex)
            {
                // Write to the console so an audit failure doesn't crash startup.
                Console.WriteLine( "Failed to log startup: " + ex.Message );
            }
        }
    }
}
