/*
 * Backs the intrinsic-viscosity results panel. SetIVItemList fills IVRows, one row each for [η],
 * K, Rh and R², with one column per calculation method, then rebuilds MethodRows by reading those
 * four rows column by column. SetViscosityList replaces VRows with sorted, rounded
 * concentration/viscosity points. Molecular weight has a live value that publishes an
 * IntrinsicPlotConfigurationEvent on every change. It also has a separate audit baseline, so only
 * CommitMolecularWeight writes to the audit repository, and only when the live value has moved
 * away from that baseline.
 */
using Caliburn.Micro;
using CommonServiceLocator;
using MelreTec.Common;
using MelreTec.Events;
using MelreTec.Model;
using MelreTec.Repositories;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel.DataAnnotations;

namespace MelreTec.ViewModel {
    /// <summary>
    /// One displayed row of the results grid: IVRow is the row label and each remaining string is
    /// one method's formatted value. Only the [η] row carries the Results object.
    /// </summary>
    public class IVItem {
        public string IVRow { get; set; }
        public string Huggins { get; set; }
        public string Kraemer { get; set; }
        public string Martin { get; set; }
        public string Billmeyer { get; set; }
        public string Solomon { get; set; }
        public string DebChatterjee { get; set; }
        public IntrinsicViscosityResults Results { get; set; }

        public IVItem() { }
    }

    /// <summary>
    /// One method's four values gathered from the IVItem rows, plus an optional image path shown
    /// with the method.
    /// </summary>
    public class IVMethodItem {
        public string Method { get; set; }
        public string IntrinsicViscosity { get; set; }
        public string K { get; set; }
        public string Rh { get; set; }
        public string RSquared { get; set; }
        public string FormulaImage { get; set; }

        public IVMethodItem() { }
    }

    /// <summary>
    /// One measured concentration point after rounding.
    /// </summary>
    public class ViscosityItem {
        public double Concentration { get; set; }
        public double Viscosity { get; set; }
        public double RelativeStandardDeviation { get; set; }
        public double EffectiveVolumeFraction { get; set; }
        public ViscosityItem() { }
    }

    [MetadataType(typeof(DynamicallyAssignDataEditorsMetadata))]
    public class DynamicallyAssignIntrinsicSettingsEditorsData : PropertyChangedBase {
        private const string Properties = "Viscosity Results";
        private const string Additional = "Additional Plots";
        public ObservableCollection<IVMethodItem> MethodRows { get; private set; }

        private readonly IEventAggregator _eventAggregator;
        private readonly IAuditRepository _auditRepository;

        /// <summary>
        /// A Huggins R² below this value is rendered with two trailing spaces appended. For
        /// example, 0.95 becomes "0.95  " while 0.97 becomes "0.97".
        /// </summary>
        private static readonly decimal RSquaredQualityThreshold = 0.965m;

        /// <summary>
        /// Chooses the row label "Rₕ, nm" when the OS major version is 10 or above, and "Rh, nm"
        /// otherwise.
        /// </summary>
        private static readonly bool SupportsSubscriptGlyph = Environment.OSVersion.Version.Major >= 10;
        public EventHandler PlotEnableEvent;

        public DynamicallyAssignIntrinsicSettingsEditorsData(IEventAggregator eventAggregator) {
            _eventAggregator = eventAggregator;
            // Resolved from the service locator rather than injected, so the locator must already
            // be configured when this view model is constructed.
            _auditRepository = ServiceLocator.Current.GetInstance<IAuditRepository>();
            IVRows = new ObservableCollection<IVItem>();
            MethodRows = new ObservableCollection<IVMethodItem>();
            VRows = new ObservableCollection<ViscosityItem>();
        }

        [Display(Name = "Temperature, C", GroupName = Properties)]
        public double MediaViscosity { get; private set; }

        [Display(Name = "Temperature, C", GroupName = Properties)]
        public decimal Temperature { get; private set; }

        private double? _molecularWeight;

        /// <summary>
        /// Live molecular weight in Daltons. The property itself carries no audit side-effect;
        /// use <see cref="LoadMolecularWeight"/> for loaded values and
        /// <see cref="CommitMolecularWeight"/> for intentional changes.
        /// </summary>
        [Display(Name = "Molecular Weight, Da", GroupName = Properties)]
        public double? MolecularWeight {
            get { return _molecularWeight; }
            // A nullable comparison: null to null counts as unchanged, so no event is raised.
            // Subscribers receive 0 in place of null, and UseMolecularWeight is always true. The
            // event is published before bindings are notified.
            set {
                if (_molecularWeight == value) return;
                _molecularWeight = value;
                _eventAggregator.PublishOnUIThread(new IntrinsicPlotConfigurationEvent() {
                    MolecularWeight = _molecularWeight ?? 0,
                    UseMolecularWeight = true
                });
                NotifyOfPropertyChange(nameof(MolecularWeight));
            }
        }

        private double? _auditedMolecularWeight;

        /// <summary>
        /// Sets the molecular weight WITHOUT writing an audit row; negative values become empty.
        /// Keeps the audit baseline in step with the loaded value so a later explicit edit
        /// back to it is recorded as the change it is.
        /// </summary>
        public void LoadMolecularWeight(double? value) {
            // A lifted comparison with null is false, so null passes through unchanged. For
            // example, -5 becomes null and 120000 stays 120000.
            if (value < 0)
                value = null;
            // The baseline is set before the setter runs, so a CommitMolecularWeight straight
            // after loading finds the two equal and writes no audit row. The setter still
            // publishes the plot event if the value differed.
            _auditedMolecularWeight = value;
            MolecularWeight = value;
        }

        /// <summary>
        /// Audit-logs an intentional molecular-weight change and advances the audit baseline.
        /// No-op when the value matches the last audited/accepted value.
        /// </summary>
        public void CommitMolecularWeight() {
            // Worked case: load 150000, then the user edits to 160000 and commits. One "Molecular
            // weight set to 160000" row is written and the baseline becomes 160000, so a second
            // commit is a no-op.
            if (_auditedMolecularWeight == _molecularWeight) return;
            _auditedMolecularWeight = _molecularWeight;
            string details = _molecularWeight.HasValue
                ? $"Molecular weight set to {_molecularWeight}"
                : "Molecular weight set to empty";
            // The audit entry is attributed to the current OS user name.
            _auditRepository.AddAuditEvent("MolecularWeightChanged", Environment.UserName, details, null);
        }

        public ObservableCollection<IVItem> IVRows { get; private set; }
        public ObservableCollection<ViscosityItem> VRows { get; private set; }

        /// <summary>
        /// Written by SetIVItemList; its plain setter raises no notification on its own.
        /// </summary>
        public bool IsSolomon { get; set; }

        public void SetTemperature(double temperature) {
            // Converting to decimal throws OverflowException for NaN, infinity or values outside
            // decimal's range.
            Temperature = (decimal)temperature;
            NotifyOfPropertyChange(nameof(Temperature));
        }

        public void SetMediaViscosity(double viscosity) {
            MediaViscosity = viscosity;
            NotifyOfPropertyChange(nameof(MediaViscosity));
        }

        public void ResetValues() {
            Temperature = 0m;
            // Writes 0, not null, straight to the field, so the setter's plot event is skipped and
            // subscribers keep their previous molecular weight until it is set again.
            _molecularWeight = 0;
            _auditedMolecularWeight = 0; // baseline tracks the accepted value -- no audit on reset
            MediaViscosity = 0;
            NotifyOfPropertyChange(nameof(MediaViscosity));
            NotifyOfPropertyChange(nameof(MolecularWeight));
            NotifyOfPropertyChange(nameof(Temperature));
        }

        public void SetViscosityList(List<(double, double, double, double)> concViscList) {
            // A null or empty list leaves the existing VRows in place instead of clearing them.
            if (concViscList == null || concViscList.Count == 0) return;

            // Sorts the caller's list in place, ascending by concentration: the lambda compares
            // its first argument to its second despite the parameter names. For example,
            // concentrations 2, 0.5 and 1 become 0.5, 1, 2.
            concViscList.Sort((y, x) => y.Item1.CompareTo(x.Item1));

            var vRows = new ObservableCollection<ViscosityItem>();
            foreach (var item in concViscList)
                vRows.Add(new ViscosityItem {
                    Concentration = item.Item1,
                    Viscosity = item.Item2.RoundToSignificantDigits(4),
                    RelativeStandardDeviation = item.Item3.RoundToSignificantDigits(3),
                    EffectiveVolumeFraction = item.Item4.RoundToSignificantDigits(4)
                });

            // A new collection is assigned rather than refilled, so the explicit notification is
            // what makes bindings pick up the new reference.
            VRows = vRows;
            NotifyOfPropertyChange(nameof(VRows));
        }

        /// <summary>
        /// Expects row and row.IntrinsicViscosityResults to be non-null. The four rows must be
        /// added in the order [η], K, Rh, R², because the indices read back below depend on it.
        /// </summary>
        public void SetIVItemList(MeasurementSummaryGroupData row) {
            IVRows.Clear();

            // Computed in both branches but applied only in the classic-method R² row.
            string hugginsR2 = row.IntrinsicViscosityResults.HugginsRSquared < RSquaredQualityThreshold
                ? $"{row.IntrinsicViscosityResults.HugginsRSquared}  "
                : row.IntrinsicViscosityResults.HugginsRSquared.ToString();

            if (row.IsSolomonIV) {
                // Intrinsic viscosities are scaled by 1000 and shown with two decimals, so 0.04567
                // becomes "45.67". A method flagged NaN shows "NaN" for both its [η] and its Rh
                // value.
                string billmeyerIV = row.IntrinsicViscosityResults.BillmeyerIsNaN ? "NaN" : (row.IntrinsicViscosityResults.BillmeyerIV * 1000L).ToString("F2");
                string solomonIV = row.IntrinsicViscosityResults.SolomonIsNaN ? "NaN" : (row.IntrinsicViscosityResults.SolomonIV * 1000L).ToString("F2");
                string debChatterjeeIV = row.IntrinsicViscosityResults.DebChatterjeeIsNaN ? "NaN" : (row.IntrinsicViscosityResults.DebChatterjeeIV * 1000L).ToString("F2");

                string billmeyerRh = row.IntrinsicViscosityResults.BillmeyerIsNaN ? "NaN" : row.IntrinsicViscosityResults.BillmeyerRh.ToString();
                string solomonRh = row.IntrinsicViscosityResults.SolomonIsNaN ? "NaN" : row.IntrinsicViscosityResults.SolomonRh.ToString();
                string debChatterjeeRh = row.IntrinsicViscosityResults.DebChatterjeeIsNaN ? "NaN" : row.IntrinsicViscosityResults.DebChatterjeeRh.ToString();

                IVRows.Add(new IVItem { IVRow = "[η], mL/g", Huggins = "n/a", Kraemer = "n/a", Martin = "n/a", Billmeyer = billmeyerIV, Solomon = solomonIV, DebChatterjee = debChatterjeeIV, Results = row.IntrinsicViscosityResults });
                // The Solomon-style methods produce no K or R² values here, so those rows are all
                // "n/a".
                IVRows.Add(new IVItem { IVRow = "K", Huggins = "n/a", Kraemer = "n/a", Martin = "n/a", Billmeyer = "n/a", Solomon = "n/a", DebChatterjee = "n/a" });
                IVRows.Add(new IVItem { IVRow = SupportsSubscriptGlyph ? "Rₕ, nm" : "Rh, nm", Huggins = "n/a", Kraemer = "n/a", Martin = "n/a", Billmeyer = billmeyerRh, Solomon = solomonRh, DebChatterjee = debChatterjeeRh });
                IVRows.Add(new IVItem { IVRow = "R²", Huggins = "n/a", Kraemer = "n/a", Martin = "n/a", Billmeyer = "n/a", Solomon = "n/a", DebChatterjee = "n/a" });
            } else {
                // The classic methods have no NaN checks, and their K, Rh and R² values use
                // default ToString formatting.
                IVRows.Add(new IVItem { IVRow = "[η], mL/g", Huggins = (row.IntrinsicViscosityResults.HugginsIV * 1000L).ToString("F2"), Kraemer = (row.IntrinsicViscosityResults.KraemerIV * 1000L).ToString("F2"), Martin = (row.IntrinsicViscosityResults.MartinIV * 1000L).ToString("F2"), Billmeyer = "n/a", Solomon = "n/a", DebChatterjee = "n/a", Results = row.IntrinsicViscosityResults });
                IVRows.Add(new IVItem { IVRow = "K", Huggins = row.IntrinsicViscosityResults.HugginsConstant.ToString(), Kraemer = row.IntrinsicViscosityResults.KraemerConstant.ToString(), Martin = row.IntrinsicViscosityResults.MartinConstant.ToString(), Billmeyer = "n/a", Solomon = "n/a", DebChatterjee = "n/a" });
                IVRows.Add(new IVItem { IVRow = SupportsSubscriptGlyph ? "Rₕ, nm" : "Rh, nm", Huggins = row.IntrinsicViscosityResults.HugginsRh.ToString(), Kraemer = row.IntrinsicViscosityResults.KraemerRh.ToString(), Martin = row.IntrinsicViscosityResults.MartinRh.ToString(), Billmeyer = "n/a", Solomon = "n/a", DebChatterjee = "n/a" });
                IVRows.Add(new IVItem { IVRow = "R²", Huggins = hugginsR2, Kraemer = row.IntrinsicViscosityResults.KraemerRSquared.ToString(), Martin = row.IntrinsicViscosityResults.MartinRSquared.ToString(), Billmeyer = "n/a", Solomon = "n/a", DebChatterjee = "n/a" });
            }

            IVItem iv = IVRows[0];
            IVItem k = IVRows[1];
            IVItem rh = IVRows[2];
            IVItem r2 = IVRows[3];

            // A local function that turns the column chosen by pick into one method row, reading
            // the four IVRows captured just above.
            void AddMethod(string method, Func<IVItem, string> pick, string formulaImage) {
                MethodRows.Add(new IVMethodItem {
                    Method = method,
                    IntrinsicViscosity = pick(iv),
                    K = pick(k),
                    Rh = pick(rh),
                    RSquared = pick(r2),
                    FormulaImage = formulaImage
                });
            }

            // Cleared only after IVRows has been rebuilt, so MethodRows always mirrors the current
            // IVRows. The mode decides which three methods appear.
            MethodRows.Clear();
            if (row.IsSolomonIV) {
                // Solomon-style methods
                AddMethod("Billmeyer", i => i.Billmeyer, null);
                AddMethod("Solomon–Ciuta", i => i.Solomon, null);
                AddMethod("Deb–Chatterjee", i => i.DebChatterjee, null);
            } else {
                // Classic methods
                AddMethod("Huggins", i => i.Huggins, "/MelreTec.View;component/Images/huggins.png");
                AddMethod("Kraemer", i => i.Kraemer, "/MelreTec.View;component/Images/kraemer.png");
                AddMethod("Martin", i => i.Martin, null);
            }

            // Notified after both collections are rebuilt, so a view switching layout on IsSolomon
            // finds the rows already filled.
            IsSolomon = row.IsSolomonIV;
            NotifyOfPropertyChange(nameof(IsSolomon));
            NotifyOfPropertyChange(nameof(IVRows));
            NotifyOfPropertyChange(nameof(MethodRows));
        }
    }
}
