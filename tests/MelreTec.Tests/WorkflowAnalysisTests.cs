using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Caliburn.Micro;
using CommonServiceLocator;
using MelreTec.Common;
using MelreTec.Event;
using MelreTec.Events;
using MelreTec.Model;
using MelreTec.Repositories;
using MelreTec.Services;
using MelreTec.ViewModel;
using Xunit;

namespace MelreTec.Tests
{
    /// <summary>
    /// Jobs 5 to 7, 9 and 10 through the view models the program joins them with. The settings modals, the
    /// average and create-series modals and BasicViewModel hold the ProcessWorkflowViewModel (whose
    /// graph and summary rows hold WPF brushes), so they cannot load on plain .NET: the tests start
    /// one step below them, at what ProcessWorkflowViewModel hands on (the settings view models and
    /// the measurement grid). Summary rows (MeasurementSummaryData) and ModelFittingData build WPF
    /// brushes and visibilities, so CreateSummaryData and ModelFit are tested on the rules below them.
    /// </summary>
    [Collection("ServiceLocator")]
    public class WorkflowAnalysisTests
    {
        private static MeasurementProcessedData Segment(int segment, double rSquared, int priming = 0, double viscosity = 10) => new MeasurementProcessedData
        {
            ID = "J1", RunID = 1, Segment = segment, RSquareSlopFit = rSquared, Priming = priming, Viscosity_mPa_S = viscosity,
            ShearRate_1_S = 100, SensorTemperature_C = 25
        };

        private static MeasurementRawData Raw(int segment, double viscosity) => new MeasurementRawData
        {
            ID = "J1", RunID = 1, Segment = segment, Viscosity_mPa_S = viscosity, RSquareSlopeFit = 1, ShearRate_1_S = 100,
            DateTime = $"{segment}-{Guid.NewGuid()}", MeasurementRawDataTypeId = MeasurementRawDataTypeEnum.after_steady_state
        };

        /// <summary>The measurement grid as ProcessWorkflowViewModel gets it, holding the given rows.</summary>
        private static MeasurementDataGridViewModel GridWith(IEventAggregator events, params MeasurementProcessedData[] rows)
        {
            var grid = new MeasurementDataGridViewModel(null, events, new AnalysisService(), new BusyService());
            events.PublishOnUIThread(new LoadCustomDataEvent { Data = rows.ToList() });
            return grid;
        }

        // Job 5: the filter toggle (ProcessWorkflowViewModel.ToggleFilterAsync) hands the settings'
        // filter event to the grid, which runs the R² and priming filters and checks what passed.
        [Fact]
        public async Task FilterChecksTheSegmentsThatPassTheSavedThresholdAndClearingUnchecksThemAll()
        {
            var events = new EventAggregator();
            var settings = new FilterSettingsViewModel(events);
            var grid = GridWith(events, Segment(1, 0.999, viscosity: 12), Segment(2, 0.996, viscosity: 9), Segment(3, 0.99), Segment(4, 0.999, priming: 1));

            Assert.True(await grid.FilterAsync(settings.CreateFilterEvent(false)));
            Assert.Equal(new[] { DataState.Default, DataState.Default, DataState.FAIL, DataState.PRIME_SET }, grid.MeasurementProcessedData.Select(r => r.State));
            Assert.Equal(new[] { true, true, false, false }, grid.MeasurementProcessedData.Select(r => r.IsSelected));
            Assert.True(grid.MeasurementProcessedData[0].IsMaxViscosity && grid.MeasurementProcessedData[1].IsMinViscosity);

            // What the modal's Strict preset and Save and close write into the settings.
            settings.SettingsData.MinimumRsquared = settings.STRICT_SETTINGS.MinimumRsquared;
            Assert.True(await grid.FilterAsync(settings.CreateFilterEvent(false)));
            Assert.Equal(new[] { true, false, false, false }, grid.MeasurementProcessedData.Select(r => r.IsSelected));

            Assert.True(await grid.FilterAsync(settings.CreateFilterEvent(true)));
            Assert.All(grid.MeasurementProcessedData, r => Assert.False(r.IsSelected || r.IsFiltered));
        }

        // Job 6: single-row reprocess (ProcessWorkflowViewModel.ProcessSingle) builds the event from
        // the reprocess settings and hands it to the grid for the focused segment. (Reprocess all,
        // ReprocessAsync, also calls back into ProcessWorkflowViewModel and so cannot load here; its
        // ReprocessData rule is tested in AnalysisServiceTests.) A MicroViscPro database switches
        // the settings to the lenient preset: onset at 0.5 %, points judged within 10 %.
        [Theory]
        [InlineData(false, DataState.FAIL)]
        [InlineData(true, DataState.Default)]
        public async Task SingleRowReprocessPassesASteadySegmentAndJudgesADriftingOneByThePreset(bool isMicroViscPro, DataState drifted)
        {
            var events = new EventAggregator();
            var graphs = new Recorder<GraphEvent>();
            events.Subscribe(graphs);
            var settings = new ReprocessSettingsViewModel(events, null);
            // (The grid's own database handler reaches ProcessWorkflowViewModel, so it joins after.)
            events.PublishOnUIThread(new LoadDatabaseEvent { IsMicroViscPro = isMicroViscPro });
            var grid = GridWith(events, Segment(1, 1), Segment(2, 1));
            // The raw points the grid reads from the database for the selected runs.
            grid.MeasurementRawData = new[] { 20.0, 15, 10, 10, 10, 10, 10, 10, 10, 10 }.Select(v => Raw(1, v))
                .Concat(Enumerable.Range(0, 10).Select(i => Raw(2, 10 + i))).ToList();

            for (int i = 0; i < 2; i++)
            {
                grid.FocusedRow = grid.MeasurementProcessedData[i];
                Assert.True(await grid.ReprocessSingleAsync(settings.BuildReprocessSingleEvent(settings.SettingsData)));
            }

            var (steady, drifting) = (grid.MeasurementProcessedData[0], grid.MeasurementProcessedData[1]);
            Assert.True(grid.IsReprocess);
            Assert.Equal((DataState.Default, true, 0.4, 10.0), (steady.State, steady.IsSelected, Math.Round(steady.OnSetTime, 9), Math.Round(steady.ProcessedViscosity_mPa_S, 9)));
            // Both presets find the drifting segment's onset with their onset limit (0.3 % or 0.5 %),
            // not with the lenient 10 % limit for the points after it.
            Assert.Equal((drifted, drifted == DataState.Default, 1.6), (drifting.State, drifting.IsSelected, Math.Round(drifting.OnSetTime, 9)));
            // The preview opens on the reprocessed tab of the segment.
            Assert.Equal((2, 1, true), (graphs.Messages.Last().Segment, graphs.Messages.Last().SelectedPreviewTabIndex, graphs.Messages.Last().IsReprocessed));
        }

        // Job 7: the average settings are applied, then the summary request reaches the grid, which
        // publishes the rows and average type the summary grid builds its rows from
        // (CreateSummaryData's grouping and weighting are tested in AnalysisServiceTests).
        [Fact]
        public void AverageSettingsAreAuditedAndTheSummaryRequestCarriesTheGridRows()
        {
            var audit = Locator.UseServices();
            var events = new EventAggregator();
            var summaries = new Recorder<SummaryEvent>();
            events.Subscribe(summaries);
            var grid = GridWith(events, Segment(1, 1), Segment(2, 1));
            var average = new AverageModalViewModel();

            average.ResetToDefaultsClicked.Execute(null);
            Locator.ExecuteUpToWindowClose(average.ApplyClicked);

            Assert.True(average.IsContinueClicked && average.GroupByMargin);
            Assert.Equal(("SegmentAveragingSettingsChanged", "Updated segment averaging settings: Group by margin, Shear Rate margin: 1%, Temperature margin: 0.1°C"),
                Assert.Single(audit.Events));

            events.PublishOnUIThread(new RequestFilteredDataEvent { AvgType = AverageType.Segment });

            var summary = Assert.Single(summaries.Messages);
            Assert.Same(grid.MeasurementProcessedData, summary.Data);
            Assert.Equal(AverageType.Segment, summary.AvgType);
            Assert.Null(summary.PreparedSummaryData);
        }

        // Job 9: concentrations entered in the parameters modal reach the summary grid, allow the
        // concentration models, and a quadratic fit with A held at 0 is the line through them.
        [Fact]
        public void EnteredConcentrationsReachTheSummaryGridAndFitALineWhenTheQuadraticTermIsFixed()
        {
            var audit = Locator.UseServices();
            var events = new EventAggregator();
            var summaryGrid = new SummaryDataGridViewModel(events, new AnalysisService());
            var parameters = EnterParametersModalViewModel.CreateHeaderRows();
            parameters.AddRange(new[] { 1, 2, 3 }.Select(run => EnterParametersModalViewModel.CreateRunRow("S", run, "J1")));
            var modal = new EnterParametersModalViewModel(events, new List<MeasurementSummaryData>(), parameters);

            for (int i = 0; i < 3; i++)
            {
                modal.AnalysisParameters[i + 2].SecondColumn = new[] { "0", "5", "10" }[i];
            }
            Locator.ExecuteUpToWindowClose(modal.ContinueClicked);

            Assert.False(modal.DoNotSave);
            Assert.Contains(audit.Events, e => e.Type == "ParametersUpdated");
            Assert.Equal("Concentration (mg/mL)", summaryGrid.Parameter1Header);
            Assert.Equal((true, false), (summaryGrid.IsParam1ColumnVisible, summaryGrid.IsParam2ColumnVisible));
            Assert.True(CreateNewSeriesModalViewModel.IsDataGoodForCreatingIVSeries(modal.AnalysisParameters, out _));

            double[] c = { 0, 5, 10 };
            var fitted = AnalysisService.FitModel(ModelFitType.Quadratic, c, c.Select(x => 2 + 0.3 * x).ToArray(), new[] { 0, 1, 1.0 },
                new[] { true, false, false }, 1e-12, 10000, out double rSquared, out bool converged);
            Assert.True(converged);
            Assert.Equal(new[] { 0, 0.3, 2, 1 }, fitted.Append(rSquared).Select(v => Math.Round(v, 6)));
        }

        // Job 10: renaming a series asks for a name that is new, not blank and free of the tags
        // the derived series carry.
        [Fact]
        public void SeriesNameMustBeNewNotBlankAndFreeOfDerivedSeriesTags()
        {
            var audit = Locator.UseServices();
            var modal = new SeriesNameModalViewModel(new List<string> { "Run A", "Run A (WRM)" });

            foreach (var (name, error) in new[] { ("Run A", "You cannot have duplicate series names."), ("", "You cannot have a blank series name."),
                ("Mix (IV)", "You cannot use (WRM), (IF), (IV), (Ref) or (Reference) in a series name.") })
            {
                modal.SeriesName = name;
                modal.ContinueClicked.Execute(null);
                Assert.Equal((true, error, false), (modal.IsError, modal.ErrorText, modal.IsValid));
            }

            modal.SeriesName = "Run B";
            Locator.ExecuteUpToWindowClose(modal.ContinueClicked);

            Assert.Equal((false, true), (modal.IsError, modal.IsValid));
            Assert.Equal("Graph Created", Assert.Single(audit.Events).Type);
        }
    }
}
