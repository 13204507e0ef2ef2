using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Caliburn.Micro;
using CommonServiceLocator;
using MelreTec.Common;
using MelreTec.Events;
using MelreTec.Infrastructure;
using MelreTec.Model;
using MelreTec.Repositories;
using MelreTec.Services;
using MelreTec.ViewModel;
using MelreTec.ViewModel.Shell;
using Unity;
using Unity.Lifetime;
using Xunit;

namespace MelreTec.Tests
{
    /// <summary>
    /// Jobs 4 (process), 16 (audit trail), 17 (licence) and 18 (application menu) through the view
    /// models the shell builds, with the services the bootstrapper registers. ProcessWorkflowViewModel,
    /// PreviewGraphViewModel and ApplicationMenuViewModel hold WPF values or apply the theme through
    /// Application.Current, so for them the code beneath is tested: the processed grid the workflow
    /// drives, and the theme store the menu reads and writes.
    /// </summary>
    [Collection("ServiceLocator")]
    public class WorkflowStartTests : TempFolderTests
    {
        private readonly IUnityContainer _container;

        public WorkflowStartTests()
        {
            // As MelreTecBootstrapper.Configure registers the services these view models take, in a
            // container of their own (MelreTecServiceLocator's first use is StartTests' subject).
            var locator = new UnityServiceLocator(new UnityContainer());
            _container = locator.Container;
            _container.RegisterType<IAuditRepository, AuditRepository>(new ContainerControlledLifetimeManager());
            _container.RegisterType<IEventAggregator, EventAggregator>(new ContainerControlledLifetimeManager());
            _container.RegisterType<ILicenseService, LicenseService>(new ContainerControlledLifetimeManager());
            ServiceLocator.SetLocatorProvider(() => locator);
        }

        public override void Dispose()
        {
            _container.Resolve<IAuditRepository>().CloseConnection();
            base.Dispose();
        }

        private static void WaitFor(Func<bool> done)
        {
            var clock = Stopwatch.StartNew();
            while (!done() && clock.Elapsed < TimeSpan.FromSeconds(10))
            {
                Thread.Sleep(20);
            }
            Assert.True(done());
        }

        // Job 4: the segments handed to the processed grid are selected and previewed. The load of
        // the selected runs (LoadDatabaseEvent, SelectedDataResponse) reads the workflow's reprocess
        // state, and ProcessWorkflowViewModel does not load here; the rows come as custom data do,
        // and the raw points as the grid reads them for the selected runs.
        [Fact]
        public void SegmentsInTheProcessedGridAreSelectedWithoutPrimingAndPreviewedFromTheirRawPoints()
        {
            var events = new EventAggregator();
            var preview = new Recorder<GraphEvent>();
            events.Subscribe(preview);
            // As the container builds IMeasurementDataGridViewModel for the shell.
            var grid = new MeasurementDataGridViewModel(new DataRepository(new DataMapper()), events, new AnalysisService(), new BusyService());
            var rows = new List<MeasurementProcessedData>
            {
                new MeasurementProcessedData { ID = "J1", RunID = 1, Segment = 1, SampleName = "Sample A", Viscosity_mPa_S = 11 },
                new MeasurementProcessedData { ID = "J1", RunID = 1, Segment = 2, SampleName = "Sample A", Viscosity_mPa_S = 21, Priming = 1 },
            };

            events.PublishOnUIThread(new LoadCustomDataEvent { Data = rows });
            Assert.Same(rows, grid.MeasurementProcessedData);

            // Select all but priming: while the grid view is told, only segment 1 is in the checked
            // state the view selects; afterwards the check stays on the row.
            var checkedDuringFilter = new List<int>();
            grid.FilterEvent += (s, e) => checkedDuringFilter.AddRange(grid.MeasurementProcessedData
                .Where(r => r.State == DataState.Default || r.State == DataState.CustomSelected).Select(r => r.Segment));
            grid.SelectAllNoPriming();
            Assert.Equal(new[] { 1 }, checkedDuringFilter);
            Assert.Equal(new[] { ("J1", 1, 1) }, grid.CaptureCheckedSegments());
            Assert.All(rows, r => Assert.Equal(DataState.StateLess, r.State));

            // Focusing a row previews its own raw points on a 0.2 s timeline.
            grid.MeasurementRawData = new DataRepository(new DataMapper()).GetMeasurementRawDataWithIdList(WriteMeasurementDatabase(), "ID in ('J1')");
            grid.SelectedRow = rows[0];
            GraphEvent shown = preview.Messages.Last();
            Assert.Equal((1, 1, "Sample A"), (shown.Segment, shown.RunID, shown.JobID));
            Assert.Equal(new[] { 10.0, 11.0, 12.0 }, shown.RawData.Select(p => p.Viscosity));
            Assert.Equal(new[] { "0", "0.2", "0.4" }, shown.RawData.Select(p => p.TimeSpan));
            Assert.Empty(shown.FailedData);

            grid.SelectedRow = null;
            Assert.Null(preview.Messages.Last().RawData);
        }

        // Job 4, preview of a segment: a zoomed window fits Y to what is visible in it, line
        // crossings of its edges included, and a requested window stays inside the data.
        [Fact]
        public void PreviewZoomFitsYToTheVisibleWindowAndStaysInsideTheData()
        {
            PreviewPlotPoint P(double x, double y) => new PreviewPlotPoint(x, y, null, 0);
            var series = new[]
            {
                new PreviewPlotSeries("raw", "Raw", "raw", new[] { P(0, 0), P(10, 20), P(20, 10) }, true, true),
                new PreviewPlotSeries("passed", "Passed", "passed", new[] { P(4, 8) }, true, false),
                new PreviewPlotSeries("failed", "Failed", "failed", new[] { P(6, 100) }, false, false),
            };

            PreviewBounds visible = PreviewRangeCalculator.CalculateVisibleBounds(series, 5, 15);
            // Inside: 20 at x = 10; crossings: 10 at x = 5 and 15 at x = 15; padded by 5 %.
            Assert.Equal((5.0, 15.0, 9.5, 20.5), (visible.MinimumX, visible.MaximumX, visible.MinimumY, visible.MaximumY));
            Assert.Same(series[1].Points[0], PreviewRangeCalculator.FindNearest(series, 4.2));

            Assert.Equal((0.0, 20.0), PreviewRangeCalculator.NormalizeRange(120, -10, 0, 20));
            var atEdge = PreviewRangeCalculator.NormalizeRange(25, 30, 0, 20);
            Assert.Equal(19.98, atEdge.Minimum, 9);
            Assert.Equal(20.0, atEdge.Maximum);
        }

        // Job 16: the audit window lists the events of a type newest first. (AuditLoginViewModel's
        // login names Application.Current, so it cannot run here.)
        [Fact]
        public void AuditWindowListsTheFilteredEventsNewestFirst()
        {
            IAuditRepository audit = ServiceLocator.Current.GetInstance<IAuditRepository>();
            audit.EnsureDatabaseExists();
            string type = "WorkflowTest" + Guid.NewGuid().ToString("N");
            audit.AddAuditEvent(type, "tester", "first");
            audit.AddAuditEvent(type, "tester", "second");

            var window = new AuditViewModel();
            WaitFor(() => !window.IsLoading);
            window.EventTypeFilter = type;
            window.RefreshCommand.Execute(null);
            WaitFor(() => !window.IsLoading);

            Assert.Equal(new[] { "second", "first" }, window.AuditData.Select(e => e.Description));
            Assert.Equal(2, window.TotalCount);
            Assert.False(window.CanGoToNextPage);
            Assert.StartsWith("2 records for ", window.StatusMessage);
            Assert.EndsWith("(Filter: " + type + ")", window.StatusMessage);
        }

        // Job 17: the licence window shows what the licence service reads on a machine without a
        // key, and a typed key is refused before anything is registered.
        [Fact]
        public void LicenceWindowShowsTheUnlicensedStateAndRefusesATypedKey()
        {
            var licence = new LicenseModalViewModel();

            Assert.Equal("Expired - 0 days remaining.", licence.LicenseStatus);
            Assert.False(licence.IsSubscription);
            Assert.Matches("^([A-Z0-9]{5}-){4}[A-Z0-9]{5}$", licence.BaseString);

            licence.ProductKey = "ABCDE12345ABCDE12345ABCDE12345";
            licence.FormatSerialForDisplay();
            Assert.Equal("ABCDE-12345-ABCDE-12345-ABCDE-12345", licence.ProductKey);

            // The refusal is told in a dialog, which needs WPF here; nothing is registered before it.
            var error = Record.Exception(() => licence.ApplyClicked.Execute(null));
            Assert.IsType<FileNotFoundException>(error);
            // Without licence files the status is the one ShellViewModel counts as not licensed
            // (IsLicensed = runType != NotAuthorized), so the welcome screen shows it expired.
            var check = new LicenseService();
            Assert.Equal(RSLicensing.Common.RunTypes.NotAuthorized, check.GetLicenseStatus(out int days, out _, out _, out _));
            Assert.Equal(0, days);
        }

        // Job 18: the theme chosen in the menu is saved and read back at the next start; a blank
        // name leaves the saved one.
        [Fact]
        public void ChosenThemeIsKeptForTheNextStart()
        {
            string store = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MelreTec Clariti", "theme.txt");
            string saved = File.Exists(store) ? File.ReadAllText(store) : null;
            try
            {
                ThemePreferenceStore.SaveTheme("Win11Dark");
                Assert.Equal("Win11Dark", ThemePreferenceStore.LoadTheme());
                ThemePreferenceStore.SaveTheme(" ");
                Assert.Equal("Win11Dark", ThemePreferenceStore.LoadTheme());

                File.WriteAllText(store, "");
                Assert.Equal("Win11Light", ThemePreferenceStore.LoadTheme());
            }
            finally
            {
                if (saved == null)
                {
                    File.Delete(store);
                }
                else
                {
                    File.WriteAllText(store, saved);
                }
            }
        }

        /// <summary>
        /// A measurement database with one job: three segments of run 1, three raw points each
        /// (the first before steady state).
        /// </summary>
        private string WriteMeasurementDatabase()
        {
            string path = Path.Combine(_folder, "run.db");
            using (var connection = new SQLiteConnection("Data Source=" + path))
            {
                connection.Open();
                using (var create = new SQLiteCommand(@"
                    CREATE TABLE JobRunInfo (JobId TEXT, RunUserId INT, ChipId TEXT, SyringeTypeId INT, MaxPressure_Pa REAL, ChannelWidth_mm REAL, ChannelDepth_um REAL);
                    CREATE TABLE MeasurementRawData (ID TEXT, RunID INT, Segment INT, SensorTemperature_C REAL, Viscosity_mPa_S REAL, ShearRate_1_S REAL, ShearStress_Pa REAL, PressureS1_Pa REAL, PressureS2_Pa REAL, PressureS3_Pa REAL, PressureS4_Pa REAL, RSquareSlopeFit REAL, MeasurementRawDataTypeId INT, DateTime TEXT);
                    INSERT INTO JobRunInfo VALUES ('J1', 1, 'C07', 1, 10000, 3, 50);", connection))
                {
                    create.ExecuteNonQuery();
                }
                for (int segment = 1; segment <= 3; segment++)
                {
                    for (int i = 0; i < 3; i++)
                    {
                        using (var insert = new SQLiteCommand("INSERT INTO MeasurementRawData VALUES ('J1', 1, @segment, 25, @viscosity, 100, 1, 1, 2, 3, 4, 0.99, @type, @time)", connection))
                        {
                            insert.Parameters.AddWithValue("@segment", segment);
                            insert.Parameters.AddWithValue("@viscosity", segment * 10.0 + i);
                            insert.Parameters.AddWithValue("@type", i == 0 ? 0 : 1);
                            insert.Parameters.AddWithValue("@time", $"03/04/21 10:15:{segment * 10 + i:00}.0");
                            insert.ExecuteNonQuery();
                        }
                    }
                }
            }
            return path;
        }
    }
}
