using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using Caliburn.Micro;
using CommonServiceLocator;
using GaldeBex;
using MelreTec.Common;
using MelreTec.Events;
using MelreTec.Model;
using MelreTec.Repositories;
using MelreTec.Services;
using MelreTec.ViewModel;
using MelreTec.ViewModel.Shell;
using OfficeOpenXml;
using OfficeOpenXml.Drawing.Chart;
using Xunit;

namespace MelreTec.Tests
{
    /// <summary>
    /// Jobs 11 to 15 (intrinsic viscosity, injectability, export, express export, reports) as the
    /// program joins them. The analysis workflow view models, ProcessWorkflowViewModel, ShellViewModel
    /// and ReportWorkflowViewModel hold or build WPF types (a summary group's Color, GraphViewModel's
    /// brushes), so where a job runs through them the step beneath is tested: the settings view models
    /// they drive, the export options and the report file steps of ReportWorkflowViewModel.OpenReport.
    /// Job 14's handler (ExpressWorkflowViewModel) needs the shell and the process workflow, and
    /// ExpressConfigurationViewModel closes its window before it publishes, so job 14 keeps the express
    /// settings test of ViewModelTests.
    /// </summary>
    [Collection("ServiceLocator")]
    public class WorkflowOutputTests : TempFolderTests
    {
        // Job 11: the molecular weight of IntrinsicSettingsView goes to IntrinsicAnalysisWorkflowViewModel
        // as IntrinsicPlotConfigurationEvent; the view's commit (Enter or focus loss) audits a change once.
        [Fact]
        public void MolecularWeightIsPublishedForTheIvPlotAndAuditedOncePerChange()
        {
            var audit = Locator.UseServices();
            var events = new EventAggregator();
            var published = new Recorder<IntrinsicPlotConfigurationEvent>();
            events.Subscribe(published);
            var settings = new IntrinsicSettingsViewModel(events).IntrinsicSettings;

            // A series' stored weight is loaded without an audit row; a negative one is cleared.
            settings.LoadMolecularWeight(150000);
            settings.CommitMolecularWeight();
            settings.LoadMolecularWeight(-5);
            Assert.Null(settings.MolecularWeight);
            Assert.Empty(audit.EventTypes);

            settings.MolecularWeight = 200000;
            settings.CommitMolecularWeight();
            settings.CommitMolecularWeight();

            Assert.Equal(new[] { "MolecularWeightChanged" }, audit.EventTypes);
            Assert.Equal(new[] { 150000.0, 0, 200000 }, published.Messages.Select(m => m.MolecularWeight));
            Assert.All(published.Messages, m => Assert.True(m.UseMolecularWeight));
        }

        // Job 12: InjectabilityAnalysisWorkflowViewModel answers InjectionPlotConfigurationEvent with
        // InjectionSettingsViewModel.UpdateCalculations on the focused series' flow curve.
        [Fact]
        public void InjectionSettingsClassifyANewtonianSampleAndDeriveRateAndForce()
        {
            Locator.UseServices();
            var settings = new InjectionSettingsViewModel(new EventAggregator());
            var injection = settings.InjectionSettings;
            injection.NeedleLength = 12.7;
            injection.BarrelID = 6.35;
            injection.InjectionRate = 0.02;
            // 10 mPa s at every shear rate, as GeneratePlotPointsFromData lays the points out.
            injection.Values = new ObservableCollection<PlotPoint>(new[] { 100.0, 300, 1000, 3000, 10000 }
                .Select(rate => new PlotPoint { XValue = rate, ShearRate = rate, ShearStress = 10 * rate / 1000, Viscosity = 10 }));

            settings.UpdateCalculations(true);

            Assert.Equal("Newtonian", settings.SampleBehavior);
            Assert.Equal(10, settings.PlateauViscosity, 9);
            // The default needle is 27 G thin wall, 0.241 mm.
            Assert.Equal(4 * 0.02 * 1000 / (Math.PI * Math.Pow(0.241 / 2, 3)), injection.InjectionShearRate, 6);
            double force = 8e-6 * 12.7 * Math.Pow(6.35 / 2, 2) / Math.Pow(0.241 / 2, 4) * 10 * 0.02;
            Assert.Equal(force.ToString("F2"), settings.NewtonianString);
            Assert.Equal("N/A", settings.NonNewtonianString);
            Assert.Equal("50.00", settings.InjectionTimeString);
            Assert.Equal("", settings.ReportNotes);

            // A typed wall shear rate drives the rate instead.
            injection.SetInjectionShearRate(20000);
            settings.UpdateCalculations(false);
            Assert.Equal(20000 * Math.PI * Math.Pow(0.241 / 2, 3) / 4 / 1000, injection.InjectionRate, 12);
            // The injection time follows the derived rate, not the one before it.
            Assert.Equal(1 / injection.InjectionRate, settings.InjectionTime, 9);
        }

        // Job 13: the choices of ExportOptionsModalView as ProcessWorkflowViewModel.ExportData reads them
        // (Scope, sort, tolerance, AddChart), then the Excel workbook FileReadWriteService writes with its chart.
        [Fact]
        public void ExcelExportOfTheSelectedSeriesCarriesItsChart()
        {
            var options = new ExportOptionsModalViewModel(true, true, true, null, "Select a series to enable.");
            // All data is the default and has no chart; the tick comes back for a series scope.
            Assert.Equal(ExportScope.AllData, options.Scope);
            Assert.False(options.AddChart);
            options.ExportAllSeries = true;
            Assert.False(options.AddChart);
            Assert.Equal("Select a series to enable.", options.ChartUnavailableReason);
            options.ExportSeriesOnly = true;
            options.ExportAllData = false;
            Assert.Equal(ExportScope.SeriesOnly, options.Scope);
            Assert.True(options.AddChart);
            // Unticking the only sort option leaves none, which disables Export.
            options.SortByShear = true;
            options.SortByShear = false;
            Assert.False(options.IsSortingSelectionValid);
            options.SortOff = true;
            options.SortByTempAndShear = true;
            options.UseTempToleranceForSorting = true;
            options.TemperatureTolerance = 0.5;
            Locator.ExecuteUpToWindowClose(options.ContinueClicked);
            Assert.True(options.IsContinueClicked);
            Assert.False(options.SortOff);

            // ExportAsync hands these choices to BuildExportRows, whose summary rows hold WPF brushes:
            // its temperature-and-shear sort with tolerance is checked on (temperature, shear) pairs.
            var unsorted = new[] { (25.3, 1000.0), (37.0, 100.0), (25.0, 500.0), (25.4, 100.0), (36.8, 50.0) };
            var sorted = unsorted.GroupByWithTempTolerance(r => r.Item1, options.TemperatureTolerance)
                .SelectMany(g => g.OrderBy(r => r.Item2)).ToList();
            Assert.Equal(new[] { (25.4, 100.0), (25.0, 500.0), (25.3, 1000.0), (36.8, 50.0), (37.0, 100.0) }, sorted);

            var chart = new ReportChartData { Slot = "A", XAxisTitle = "Shear Rate (1/s)", YAxisTitle = "Viscosity (mPa s)", XLogarithmic = true };
            var series = new ReportChartSeriesData { SeriesName = "Sample A", ColorArgb = unchecked((int)0xFF336699), MarkerKind = "Circle", MarkerSize = 8, ShowErrorbar = true };
            series.Points.Add(new ReportChartPointData { X = 100, Y = 12.5, ErrorValue = 0.2 });
            series.Points.Add(new ReportChartPointData { X = 1000, Y = 11.0, ErrorValue = 0 });
            chart.Series.Add(series);
            var rows = new List<Dictionary<string, object>>
            {
                new Dictionary<string, object> { { "Sample", "Sample A" }, { "Shear Rate (1/s)", 100.0 } },
                new Dictionary<string, object> { { "Sample", "Sample A" }, { "Shear Rate (1/s)", 1000.0 } }
            };
            string path = Path.Combine(_folder, "series.xlsx");

            new FileReadWriteService().WriteExportFile(path, rows, true, options.AddChart ? chart : null);

            using (var package = new ExcelPackage(new FileInfo(path)))
            {
                var excelChart = (ExcelChart)Assert.Single(package.Workbook.Worksheets["Sheet 1"].Drawings);
                Assert.Equal(1, excelChart.Series.Count);
                Assert.Equal(new double?[] { 10, null }, new[] { excelChart.XAxis.LogBase, excelChart.YAxis.LogBase });
                var points = package.Workbook.Worksheets["Chart Data"];
                Assert.Equal(new object[] { "Sample A", "Shear Rate (1/s)", "Viscosity (mPa s)", "± Error" },
                    new[] { points.Cells[2, 1].Value, points.Cells[3, 1].Value, points.Cells[3, 2].Value, points.Cells[3, 3].Value });
                Assert.Equal(new object[] { 1000.0, 11.0, 0.0 }, new[] { points.Cells[5, 1].Value, points.Cells[5, 2].Value, points.Cells[5, 3].Value });
            }
        }

        // Job 15, a saved report opened from Recent or Open…: the steps of ReportWorkflowViewModel.OpenReport
        // (RecentReportsStore, FileReadWriteService.ReadReportFileDetails, OpenReport.FromFile), then Edit
        // report… on the file (setup form, UpdateReportFileDetails) and the composer that shows it again.
        [Fact]
        public void ASavedReportOpensFromRecentAndItsEditedDetailsAreWrittenBack()
        {
            string path = Path.Combine(_folder, "Saved reports", "batch.rsrpt");
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            SQLiteConnection.CreateFile(path);
            using (var connection = new SQLiteConnection("Data Source=" + path + ";Version=3"))
            {
                connection.Open();
                using (var command = new SQLiteCommand("CREATE TABLE ReportMetadata (XAxis TEXT(50), YAxis TEXT(50), ImageUrl TEXT(50), Reporter TEXT(50), Description TEXT(50), ExportingUsers TEXT(255))", connection))
                {
                    command.ExecuteNonQuery();
                }
                using (var command = new SQLiteCommand("INSERT INTO ReportMetadata VALUES ('Shear Rate (1/s)', 'Viscosity (mPa s)', '', 'Ann', 'Batch 7', 'ann')", connection))
                {
                    command.ExecuteNonQuery();
                }
                FileReadWriteService.WriteReportSchemaV2Tables(connection, ReportType.Injectability,
                    new List<ReportChartData> { new ReportChartData { Slot = "A", XAxisTitle = "Shear Rate (1/s)", AutoScale = true } });
            }

            RecentReportsStore.Add(path);
            Assert.Equal(path, RecentReportsStore.GetExisting().First());
            var service = new FileReadWriteService();
            SavedReportDetails details = service.ReadReportFileDetails(path);
            Assert.Equal(ReportType.Injectability, details.ReportType);
            Assert.Equal(("Batch 7", "Ann", true), (details.Metadata.Title, details.Metadata.Reporter, details.Metadata.AutoScaleGraph));

            OpenReport report = OpenReport.FromFile(path, details.Metadata, details.ReportType, "Injectability");
            Assert.True(report.CanEditDetails);
            Assert.False(report.IsUnsaved);
            Assert.Equal("Opened from Saved reports", report.StatusLine);
            Assert.True(report.Matches(Path.Combine(_folder, "Saved reports", ".", "batch.rsrpt")));

            // Edit report… on a file: the form opens with the file's details and no series choice.
            var metadata = report.Metadata;
            var setup = new ReportSetupModalViewModel(report.ReportTypeDisplayName, metadata.XAxis, metadata.YAxis,
                new ReportPreferences(metadata.Reporter, metadata.ImageUrl, metadata.AutoScaleGraph), null, isEditMode: true, isFileBacked: true)
            {
                Title = metadata.Title
            };
            Assert.Equal("Update the details saved in this report file", setup.DialogDescription);
            setup.Title = "Batch 7 (checked)";
            setup.XAxisTitle = "Wall shear rate (1/s)";
            setup.AutoScaleGraph = false;
            Locator.ExecuteUpToWindowClose(setup.CreateClicked);
            Assert.True(setup.IsValid);
            Assert.Null(setup.IncludedSeriesIds);

            // As ReportWorkflowViewModel.ToMetadata carries the form into the file.
            var updated = new ReportMetadata { Title = setup.Title, Reporter = setup.Reporter, ImageUrl = setup.ImageUrl, AutoScaleGraph = setup.AutoScaleGraph, XAxis = setup.XAxisTitle, YAxis = setup.YAxisTitle };
            service.UpdateReportFileDetails(report.DatabaseFilePath, updated);
            report.DetailsUpdated(updated);

            SavedReportDetails reread = service.ReadReportFileDetails(path);
            Assert.Equal(("Batch 7 (checked)", "Ann", false), (reread.Metadata.Title, reread.Metadata.Reporter, reread.Metadata.AutoScaleGraph));
            Assert.Equal("Wall shear rate (1/s)", new ReportDataReader().Read(path).Charts.Single().XAxisTitle);
            ComposedReport composed = new ReportHtmlComposer().ComposeToFolder(report.DatabaseFilePath, Path.Combine(_folder, "staging"));
            Assert.Equal(ReportType.Injectability, composed.ReportType);
            Assert.Contains("Batch 7 (checked)", File.ReadAllText(composed.HtmlPath));
        }
    }
}
