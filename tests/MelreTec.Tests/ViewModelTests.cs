using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Caliburn.Micro;
using CommonServiceLocator;
using MelreTec.Events;
using MelreTec.Model;
using MelreTec.Repositories;
using MelreTec.Services;
using MelreTec.ViewModel;
using Xunit;

namespace MelreTec.Tests
{
    /// <summary>
    /// View-model logic of 004 that touches no WPF type, created as the program creates it; the
    /// events go through the Caliburn event aggregator to subscribers. Closing a dialog reaches
    /// System.Windows.Window, which does not load on plain .NET, so a command that closes its
    /// window is checked for what it did before the close. Where a view model cannot be created
    /// at all without WPF, the rule under it is tested: IvConcentrationsViewModel works on a summary
    /// group (which holds a Color), DataSelectionGridViewModel holds a GridLength and its runs build
    /// a PointCollection, GraphViewModel and DataSeries build brushes and dash styles.
    /// </summary>
    [Collection("ServiceLocator")]
    public class ViewModelTests
    {
        // Job 12: needle picked from the ISO 9626 table, then the injection calculator.
        [Fact]
        public void NeedlePickedFromIsoTableFeedsTheInjectionCalculator()
        {
            var audit = Locator.UseServices();
            var events = new EventAggregator();
            var committed = new Recorder<InjectionSettingsCommittedEvent>();
            events.Subscribe(committed);
            var settings = new InjectionSettingsViewModel(events);

            // The default needle ID 0.241 mm is 27 G thin wall.
            Assert.Equal(27, settings.SelectedNeedleGauge);
            Assert.Equal("TW", settings.SelectedNeedleWallCode);

            // 30 G also has a thin wall, so the wall is kept and its minimum ID is taken.
            settings.SelectedNeedleGauge = 30;
            Assert.Equal(0.165, settings.InjectionSettings.NeedleID);
            Assert.Equal(new[] { "RW", "TW", "ETW", "UTW" }, settings.AvailableNeedleWalls.Select(w => w.WallCode));
            Assert.Single(committed.Messages);

            // A typed ID shared by 30, 29 and 28 G regular wall stays on the chosen gauge.
            settings.InjectionSettings.NeedleID = 0.133;
            Assert.Equal(30, settings.SelectedNeedleGauge);
            Assert.Equal("RW", settings.SelectedNeedleWallCode);

            settings.InjectionSettings.NeedleLength = 12.7;
            settings.InjectionSettings.BarrelID = 6.35;
            var calculator = new InjectionCalculatorViewModel(new AnalysisService(), 10.0, 20.0, settings.InjectionSettings);

            // Hagen-Poiseuille: F = 8e-6 L (B/2)^2 / (d/2)^4 * viscosity * rate.
            double expectedRate = 20.0 / (8e-6 * 12.7 * Math.Pow(6.35 / 2, 2) / Math.Pow(0.133 / 2, 4) * 10.0);
            Assert.Equal(expectedRate, calculator.InjectionRate, 12);
            Assert.Equal(4 * expectedRate * 1000 / (Math.PI * Math.Pow(0.133 / 2, 3)), calculator.ShearRate, 6);
            Assert.Equal(1 / expectedRate, calculator.InjectionTime, 6);
            Assert.Empty(audit.EventTypes);

            calculator.LoadedVolume = 0.5;
            Assert.Equal(0.5 / expectedRate, calculator.InjectionTime, 6);
            Assert.Equal(new[] { "LoadedVolumeInCalcChanged" }, audit.EventTypes);
        }

        [Fact]
        public void InjectionCalculatorWithoutNeedleSizesShowsNoTime()
        {
            Locator.UseServices();
            var settings = new InjectionSettingsViewModel(new EventAggregator());
            // The needle length and barrel ID start unset.
            var calculator = new InjectionCalculatorViewModel(new AnalysisService(), 10.0, 20.0, settings.InjectionSettings);

            Assert.Equal(0, calculator.InjectionRate);
            Assert.Equal(0, calculator.ShearRate);
            Assert.Equal("N/A", calculator.InjectionTimeString);
        }

        // Job 11: Mark-Houwink-Sakurada molecular weight from the intrinsic viscosity results.
        [Fact]
        public void MhsCalculatorSolvesMolecularWeightForTheActiveMethods()
        {
            var results = new IntrinsicViscosityResults { HugginsIV = 50m, KraemerIV = 8m, MartinIV = 0m, BillmeyerIV = 40m };
            var calculator = new MHSCalculatorViewModel(results);
            Assert.Equal(50, calculator.MHSValHuggins, 9);

            calculator.Constant = "0.5";
            calculator.AValue = "0.5";
            Assert.Equal(10000, calculator.MHSValHuggins, 6);
            Assert.Equal(256, calculator.MHSValKraemer, 6);
            // A zero result and the inactive single-point set stay 0.
            Assert.Equal(0, calculator.MHSValMartin);
            Assert.Equal(0, calculator.MHSValBillmeyer);

            calculator.AValue = "abc";
            Assert.Equal(0, calculator.MHSValHuggins);

            var singlePoint = new MHSCalculatorViewModel(results, isSinglePoint: true);
            Assert.Equal(40, singlePoint.MHSValBillmeyer, 9);
            Assert.Equal(0, singlePoint.MHSValHuggins);
        }

        // Job 11: the concentration rule that decides when the IV concentrations are ready.
        [Theory]
        [InlineData(new[] { "0", "1.5", "3" }, true, "")]
        [InlineData(new[] { "0", "2" }, true, "")]
        [InlineData(new[] { "0", "0", "2" }, false, "At least 3 runs with exactly one 0, or 2 runs with exactly one 0 for single-point IV.")]
        [InlineData(new[] { "0", "-1", "2" }, false, "Negative concentrations are not allowed.")]
        [InlineData(new[] { "0", "", "2" }, false, "All segments must have an assigned concentration.")]
        public void IvConcentrationsNeedExactlyOneBlankRunAndNoNegatives(string[] concentrations, bool ready, string message)
        {
            Assert.Equal(ready, CreateNewSeriesModalViewModel.IsDataGoodForCreatingIVSeries(concentrations, out var error));
            Assert.Equal(message, error);
        }

        // Job 3: rows pasted from a spreadsheet, checked, then loaded as custom data.
        [Fact]
        public void PastedManualRowsAreCheckedAndLoadedAsCustomData()
        {
            var events = new EventAggregator();
            var loaded = new Recorder<LoadCustomDataEvent>();
            events.Subscribe(loaded);
            var entry = new ManualDataEntryModalViewModel(events);
            Assert.Equal("Job name required", entry.ValidationMessage);

            entry.ManualJobName = "Manual job";
            Assert.Equal("Enter at least one row", entry.ValidationMessage);

            entry.PasteText("Sample\tRun\tTemp\tShear rate\tViscosity\tStd dev\r\n" +
                            "A\t1\t25\t100\t500\t\r\n" +
                            "A\t1\t25\t200\t450\t2\r\n" +
                            "B\t2\t\t50\t300\t\r\n");
            Assert.Null(entry.ValidationMessage);
            // Three rows and the spare row for the next entry.
            Assert.Equal(4, entry.Rows.Count);

            Locator.ExecuteUpToWindowClose(entry.ProceedClicked);

            var data = Assert.Single(loaded.Messages).Data;
            Assert.Equal(new[] { 1, 2, 1 }, data.Select(r => r.Segment));
            Assert.Equal(50, data[0].ShearStress_Pa);
            Assert.All(data, r => Assert.Equal("Manual job", r.ID));
            // The grid shows the date of the stamp the rows are given.
            Assert.All(data, r => Assert.Matches(@"^\d\d/\d\d/\d\d  $", r.DateTime));
            Assert.True(entry.DataSubmitted);
        }

        [Theory]
        [InlineData("A\t\t25\t100\t500", "1 row needs a Run ID")]
        [InlineData("A\t1.5\t25\t100\t500\nB\t0\t25\t100\t500", "2 rows need a Run ID")]
        [InlineData("A\t1\t25\t0\t500", "1 row has invalid cells")]
        [InlineData("A\t1\t25\t100\t1,5", "1 row has invalid cells")]
        [InlineData("A\t1\t25\t100\t500\t-1", "1 row has invalid cells")]
        [InlineData("\t1\t25\t100\t500", "1 row has invalid cells")]
        public void ManualRowsThatCannotBeDataBlockProceeding(string pasted, string message)
        {
            var events = new EventAggregator();
            var loaded = new Recorder<LoadCustomDataEvent>();
            events.Subscribe(loaded);
            var entry = new ManualDataEntryModalViewModel(events) { ManualJobName = "Manual job" };

            entry.PasteText(pasted);
            entry.ProceedClicked.Execute(null);

            Assert.Equal(message, entry.ValidationMessage);
            Assert.False(entry.CanProceed);
            Assert.Empty(loaded.Messages);
        }

        // Job 2: which measurement databases are selected for loading.
        [Fact]
        public void DatabaseSelectionCountsVisibleAndHiddenChoices()
        {
            Locator.UseServices();
            var import = new ImportDatabaseModalViewModel(new EventAggregator());
            var databases = new[] { "Run A", "Run B", "Run C", "Run D" }
                .Select(name => new DatabaseEntry(name, Path.Combine(Path.GetTempPath(), name + ".db"))).ToList();
            import.AvailableDatabases = databases;
            Assert.False(import.CanLoadDatabase);
            Assert.Equal("None selected", import.SelectionText);

            databases[0].IsChecked = true;
            Assert.Null(import.SelectAllState);
            Assert.True(import.CanLoadDatabase);

            // A filter shows two; select-all changes only those, a hidden choice is kept.
            import.SetVisibleDatabases(databases.Skip(2));
            import.SetAllVisibleChecked(true);
            Assert.Equal("2 of 4 databases", import.DatabaseCountText);
            Assert.True(import.SelectAllState);
            Assert.Equal("3 selected, 1 hidden by filter", import.SelectionText);
            Assert.False(databases[1].IsChecked);
        }

        // Job 8: the axis range fitted to the plotted data.
        [Fact]
        public void AutoScaledAxisIsPaddedAndAnchoredAtZero()
        {
            var settings = AxisScaleSettings.Default(false);
            // No enabled series: the axis stays unresolved.
            Assert.False(AxisScaleResolver.Resolve(settings, new List<DataSeries>(), false, AutoScaleMode.FullRange, false).HasRange);

            var fitted = AxisScaleResolver.WithAutoRange(AxisScale.Unresolved(settings), 2, 12);
            Assert.Equal((2.0, 12.0, 1.0), (fitted.Min, fitted.Max, fitted.SideMargin));

            // Positive data pins the lower end to 0; the margin goes into the upper end.
            var anchored = AxisScaleResolver.WithZeroBaseline(fitted, 2, 12);
            Assert.Equal((0.0, 13.0, 0.0), (anchored.Min, anchored.Max, anchored.SideMargin));
            Assert.True(AxisScaleResolver.ClampsMinToZero("App. Shear Rate (1/s)", null));
            Assert.False(AxisScaleResolver.ClampsMinToZero("Chip Temperature (C)", "Temperature"));
        }

        [Fact]
        public void LogarithmicAxisNeverReachesZero()
        {
            var log = AxisScale.Unresolved(AxisScaleSettings.Default(true));

            var fitted = AxisScaleResolver.WithAutoRange(log, -5, 0);
            Assert.Equal((1e-4, 1e-3, 0.1), (fitted.Min, fitted.Max, fitted.SideMargin));
            // A log axis gets no zero baseline.
            Assert.Equal(fitted, AxisScaleResolver.WithZeroBaseline(fitted, -5, 0));
        }

        // Job 14: the express export settings chosen in the advanced options.
        [Fact]
        public void ExpressSettingsShowTheStoredChoiceAndSaveTheNewOne()
        {
            var events = new EventAggregator();
            var reprocessRequests = new Recorder<ReprocessRequestEvent>();
            events.Subscribe(reprocessRequests);
            var stored = new ExpressSettingsData { IsFilter = true, IsReprocess = true, IsWRM = false, GenerateIF = true };
            var options = new ExpressSettingsViewModel(events, ref stored);

            // Filter wins when both are stored.
            Assert.Equal(new[] { false, true, false }, options.ProcessingTypeArray);

            options.ReprocessParametersClicked.Execute(null);
            Assert.Equal(ReprocessModalType.None, Assert.Single(reprocessRequests.Messages).reprocessModalType);

            options.ProcessingTypeArray[1] = false;
            options.ProcessingTypeArray[2] = true;
            options.ApplyWRM = true;
            Locator.ExecuteUpToWindowClose(options.SaveCloseClicked);

            Assert.Equal("Express Settings: R2Filter=False, Reprocess=True, WRM=True, GenIF=True", stored.ToString());
        }
    }
}
