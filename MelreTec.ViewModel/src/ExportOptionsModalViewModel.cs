/*
 * Holds the choices of an export options dialog: one of three mutually exclusive scopes, whether
 * to add a chart, a sort mode and a temperature tolerance. Scope is set through three radio-style
 * boolean properties that route into SetScope. The chart properties derive from the scope plus the
 * unavailable reasons passed to the constructor. The four sort properties also act as a radio
 * group, and each setter clears the others when set to true. Continue or Cancel records the
 * outcome in IsContinueClicked and closes the window.
 */
using System.Windows.Input;
using Caliburn.Micro;
using MelreTec.Common;

namespace MelreTec.ViewModel
{
    public class ExportOptionsModalViewModel : ViewAware
    {
        public bool IsContinueClicked { get; set; }

        private readonly string _allSeriesChartUnavailableReason;
        private bool _sortByTempAndShear;
        private bool _sortByTemp;
        private bool _sortByShear;
        /// <summary>
        /// Defaults: export all data, no sorting, and a temperature tolerance of 0.07 that is
        /// switched on.
        /// </summary>
        private ExportScope _scope = ExportScope.AllData;
        private bool _sortOff = true;
        private bool _useTempToleranceForSorting = true;
        private double _temperatureTolerance = 0.07;

        public ExportOptionsModalViewModel(
            bool canExportSeries,
            bool canExportAllSeries,
            bool isExcel = false,
            string selectedChartUnavailableReason = null,
            string allSeriesChartUnavailableReason = null)
        {
            CanExportSeries = canExportSeries;
            CanExportAllSeries = canExportAllSeries;
            ShowChartOption = isExcel;
            _selectedChartUnavailableReason = selectedChartUnavailableReason;
            _allSeriesChartUnavailableReason = allSeriesChartUnavailableReason;
            // The chart flag starts on only for Excel exports, matching ShowChartOption. The two
            // reasons stay fixed for the dialog's lifetime and decide, per scope, whether a chart
            // is possible.
            _addChart = isExcel;
        }

        public bool CanExportSeries { get; }
        public bool CanExportAllSeries { get; }
        public bool ShowChartOption { get; }

        public bool CanAddChart => ChartUnavailableReason == null;
        public bool IsChartUnavailable => !CanAddChart;

        /// <summary>
        /// A null reason means a chart can be added. The series scopes use the reasons given to the
        /// constructor, while AllData always yields fixed text, so a chart is never offered for it.
        /// </summary>
        public string ChartUnavailableReason => Scope switch
        {
            ExportScope.SeriesOnly => _selectedChartUnavailableReason,
            ExportScope.AllSeries => _allSeriesChartUnavailableReason,
            _ => "Available only when exporting series."
        };

        private bool _addChart;
        public bool AddChart
        {
            // The stored choice survives scope changes and is masked by CanAddChart on read. For
            // example, set it true under SeriesOnly with a null reason, then switch to AllData and
            // it reads false; switch back and it reads true again.
            get => _addChart && CanAddChart;
            set
            {
                _addChart = value;
                NotifyOfPropertyChange(nameof(AddChart));
            }
        }

        public bool IsSeriesUnavailable => !CanExportSeries;
        public bool IsAllSeriesUnavailable => !CanExportAllSeries;

        public ExportScope Scope => _scope;

        public bool ExportSeriesOnly
        {
            get => _scope == ExportScope.SeriesOnly;
            set => SetScope(ExportScope.SeriesOnly, value);
        }

        public bool ExportAllSeries
        {
            get => _scope == ExportScope.AllSeries;
            set => SetScope(ExportScope.AllSeries, value);
        }

        public bool ExportAllData
        {
            get => _scope == ExportScope.AllData;
            set => SetScope(ExportScope.AllData, value);
        }

        private void SetScope(ExportScope scope, bool isChecked)
        {
            // Radio bindings also push false to the option being unchecked. Ignoring false and
            // repeated values means only the newly checked option changes the scope.
            if (!isChecked || _scope == scope)
            {
                return;
            }

            _scope = scope;
            // All three radio flags and every scope-dependent chart property are announced,
            // because each reads _scope and the view would otherwise show stale values.
            NotifyOfPropertyChange(nameof(ExportSeriesOnly));
            NotifyOfPropertyChange(nameof(ExportAllSeries));
            NotifyOfPropertyChange(nameof(ExportAllData));
            NotifyOfPropertyChange(nameof(Scope));
            NotifyOfPropertyChange(nameof(CanAddChart));
            NotifyOfPropertyChange(nameof(IsChartUnavailable));
            NotifyOfPropertyChange(nameof(ChartUnavailableReason));
            NotifyOfPropertyChange(nameof(AddChart));
        }

        public bool SortByTempAndShear
        {
            get => _sortByTempAndShear;
            set
            {
                _sortByTempAndShear = value;
                // Only a true value clears the other sort options. Writing false clears just this
                // one, which can leave nothing selected and turn IsSortingSelectionValid false.
                if (value)
                {
                    _sortByTemp = false;
                    _sortByShear = false;
                    _sortOff = false;
                    NotifyOfPropertyChange(nameof(SortByTemp));
                    NotifyOfPropertyChange(nameof(SortByShear));
                    NotifyOfPropertyChange(nameof(SortOff));
                }
                NotifyOfPropertyChange(nameof(SortByTempAndShear));
                NotifyOfPropertyChange(nameof(IsTempSortSelected));
                NotifyOfPropertyChange(nameof(SortOff));
                NotifyOfPropertyChange(nameof(IsSortingSelectionValid));
            }
        }

        public bool SortByTemp
        {
            get => _sortByTemp;
            set
            {
                _sortByTemp = value;
                // Same exclusion pattern as SortByTempAndShear, here leaving temperature-only
                // sorting as the single choice.
                if (value)
                {
                    _sortByTempAndShear = false;
                    _sortByShear = false;
                    _sortOff = false;
                    NotifyOfPropertyChange(nameof(SortByTempAndShear));
                    NotifyOfPropertyChange(nameof(SortByShear));
                    NotifyOfPropertyChange(nameof(SortOff));
                }
                NotifyOfPropertyChange(nameof(SortByTemp));
                NotifyOfPropertyChange(nameof(IsTempSortSelected));
                NotifyOfPropertyChange(nameof(SortOff));
                NotifyOfPropertyChange(nameof(IsSortingSelectionValid));
            }
        }

        public bool SortByShear
        {
            get => _sortByShear;
            set
            {
                _sortByShear = value;
                if (value)
                {
                    _sortByTempAndShear = false;
                    _sortByTemp = false;
                    _sortOff = false;
                    NotifyOfPropertyChange(nameof(SortByTempAndShear));
                    NotifyOfPropertyChange(nameof(SortByTemp));
                    NotifyOfPropertyChange(nameof(SortOff));
                }
                NotifyOfPropertyChange(nameof(SortByShear));
                NotifyOfPropertyChange(nameof(IsTempSortSelected));
                NotifyOfPropertyChange(nameof(SortOff));
                NotifyOfPropertyChange(nameof(IsSortingSelectionValid));
            }
        }

        /// <summary>
        /// True for both sort modes that involve temperature, SortByTemp or SortByTempAndShear, but
        /// not for shear alone.
        /// </summary>
        public bool IsTempSortSelected => _sortByTemp || _sortByTempAndShear;

        public bool SortOff
        {
            get => _sortOff;
            set
            {
                // True clears all three sort modes. False only clears this flag, so the selection
                // can end up empty.
                if (value)
                {
                    _sortOff = true;
                    _sortByTempAndShear = false;
                    _sortByTemp = false;
                    _sortByShear = false;
                    NotifyOfPropertyChange(nameof(SortByTempAndShear));
                    NotifyOfPropertyChange(nameof(SortByTemp));
                    NotifyOfPropertyChange(nameof(SortByShear));
                    NotifyOfPropertyChange(nameof(IsTempSortSelected));
                }
                else
                {
                    _sortOff = false;
                }
                NotifyOfPropertyChange(nameof(SortOff));
                NotifyOfPropertyChange(nameof(IsSortingSelectionValid));
            }
        }

        /// <summary>
        /// False only when no sort option at all is chosen, which can happen after the selected
        /// option is set back to false.
        /// </summary>
        public bool IsSortingSelectionValid => _sortOff || _sortByTemp || _sortByTempAndShear || _sortByShear;

        public bool UseTempToleranceForSorting
        {
            get => _useTempToleranceForSorting;
            set
            {
                _useTempToleranceForSorting = value;
                NotifyOfPropertyChange(nameof(UseTempToleranceForSorting));
            }
        }

        public double TemperatureTolerance
        {
            get => _temperatureTolerance;
            set
            {
                _temperatureTolerance = value;
                NotifyOfPropertyChange(nameof(TemperatureTolerance));
            }
        }

        public ICommand ContinueClicked => CommandCache.GetOrCreate(this, nameof(ContinueClicked), _ => OnContinue());
        public ICommand CancelClicked => CommandCache.GetOrCreate(this, nameof(CancelClicked), _ => OnCancel());

        private readonly string _selectedChartUnavailableReason;

        private void OnContinue()
        {
            // IsContinueClicked records which button closed the dialog; Cancel sets it back to
            // false.
            IsContinueClicked = true;
            this.SafelyCloseWindow();
        }

        private void OnCancel()
        {
            IsContinueClicked = false;
            this.SafelyCloseWindow();
        }
    }
}
