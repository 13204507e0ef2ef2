/*
 * Holds the intrinsic-viscosity settings data built from the event aggregator and opens the
 * calculator dialog from it. OpenMHSCalculator reads IVRows and IsSolomon from IntrinsicSettings,
 * scales one row's results with TableValue, and shows MHSCalculatorViewModel modally, passing
 * IsSolomon as its single-point flag. IsIntrinsic and AvailableMediaViscosity only store values
 * and raise change notifications.
 */
using Caliburn.Micro;
using MelreTec.Model;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Windows.Input;

namespace MelreTec.ViewModel
{
    public class IntrinsicSettingsViewModel : PropertyChangedBase
    {
        private bool _isIntrinsic;
        private List<string> _availableMediaViscosity;

        public IntrinsicSettingsViewModel(IEventAggregator eventAggregator)
        {
            IntrinsicSettings = new DynamicallyAssignIntrinsicSettingsEditorsData(eventAggregator);
        }

        public ICommand OpenMHSCalculatorClicked => CommandCache.GetOrCreate(this, nameof(OpenMHSCalculatorClicked), 
            _ => OpenMHSCalculator());

        /// <summary>
        /// Multiplies by 1000, then rounds to two decimal places by formatting and reparsing with
        /// the invariant culture, so regional settings do not change the result; e.g. 0.075361
        /// becomes 75.361, then "75.36", then 75.36.
        /// </summary>
        private static decimal TableValue(decimal value) 
        {
        return decimal.Parse((value * 1000M).ToString("F2", CultureInfo.InvariantCulture), CultureInfo.InvariantCulture);
        }

        private void OpenMHSCalculator()
        {
            // Only the row labelled exactly "[η], mL/g" is used; if there is no such row or its
            // Results is null, the method does nothing and no dialog opens.
            var item = IntrinsicSettings.IVRows.FirstOrDefault(item => item.IVRow == "[η], mL/g");
            if (item != null && item.Results != null)
            {
                bool isSolomon = IntrinsicSettings.IsSolomon;

                IntrinsicViscosityResults results = item.Results;
                IntrinsicViscosityResults mhsResults = new IntrinsicViscosityResults();

                // In Solomon mode each value is copied only when its NaN flag is false; a skipped
                // value stays 0, which the calculator turns into an output of 0. The other branch
                // copies its three values without such checks.
                if (isSolomon)
                {
                    if (!results.BillmeyerIsNaN)
                        mhsResults.BillmeyerIV = TableValue(results.BillmeyerIV);
                    if (!results.SolomonIsNaN)
                        mhsResults.SolomonIV = TableValue(results.SolomonIV);
                    if (!results.DebChatterjeeIsNaN)
                        mhsResults.DebChatterjeeIV = TableValue(results.DebChatterjeeIV);
                }
                else
                {
                    mhsResults.HugginsIV = TableValue(results.HugginsIV);
                    mhsResults.KraemerIV = TableValue(results.KraemerIV);
                    mhsResults.MartinIV = TableValue(results.MartinIV);
                }

                var mhsVm = new MHSCalculatorViewModel(mhsResults, isSolomon);
                new WindowManager().ShowDialog(mhsVm);
            }
        }

        public DynamicallyAssignIntrinsicSettingsEditorsData IntrinsicSettings { get; set; }

        public IEnumerable<PropertyDescriptor> Properties => TypeDescriptor
                .GetProperties(IntrinsicSettings)
                .Cast<PropertyDescriptor>();

        public bool IsIntrinsic
        {
            get => _isIntrinsic;
            set
            {
                _isIntrinsic = value;
                NotifyOfPropertyChange(nameof(IsIntrinsic));
            }
        }

        public List<string> AvailableMediaViscosity
        {
            get => _availableMediaViscosity;
            set
            {
                _availableMediaViscosity = value;
                NotifyOfPropertyChange(nameof(AvailableMediaViscosity));
            }
        }
    }
}
