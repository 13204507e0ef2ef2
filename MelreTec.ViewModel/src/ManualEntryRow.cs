using Caliburn.Micro;
using System;
using System.Collections.Generic;
using System.Globalization;

namespace MelreTec.ViewModel
{
    /// <summary>
    /// One row of the manual data entry grid. Cells hold the raw text as typed or pasted; only what
    /// cannot be used as data (missing required values, text that is not a finite number, values out
    /// of range) is an error.
    /// </summary>
    public class ManualEntryRow : PropertyChangedBase
    {
        /// <summary>The grid's columns, left to right.</summary>
        public static readonly string[] ColumnOrder =
            { nameof(SampleName), nameof(RunId), nameof(Temperature), nameof(ShearRate), nameof(Viscosity), nameof(StdDev) };

        private bool _isSpare;

        /// <summary>Why that cell is wrong, keyed by column name.</summary>
        public IReadOnlyDictionary<string, string> CellErrors { get; private set; } = new Dictionary<string, string>();

        public string SampleName
        {
            get => _sampleName;
            set => SetCell(ref _sampleName, value, nameof(SampleName));
        }

        public string RunId
        {
            get => _runId;
            set => SetCell(ref _runId, value, nameof(RunId));
        }

        public string Temperature
        {
            get => _temperature;
            set => SetCell(ref _temperature, value, nameof(Temperature));
        }

        public string ShearRate
        {
            get => _shearRate;
            set => SetCell(ref _shearRate, value, nameof(ShearRate));
        }

        public string Viscosity
        {
            get => _viscosity;
            set => SetCell(ref _viscosity, value, nameof(Viscosity));
        }

        public string StdDev
        {
            get => _stdDev;
            set => SetCell(ref _stdDev, value, nameof(StdDev));
        }

        /// <summary>
        /// Cells holding only whitespace count as empty.
        /// </summary>
        public bool IsBlank =>
            string.IsNullOrWhiteSpace(_sampleName) &&
            string.IsNullOrWhiteSpace(_runId) &&
            string.IsNullOrWhiteSpace(_temperature) &&
            string.IsNullOrWhiteSpace(_shearRate) &&
            string.IsNullOrWhiteSpace(_viscosity) &&
            string.IsNullOrWhiteSpace(_stdDev);

        /// <summary>
        /// The view keeps one empty row ready for the next value; it is ignored until then.
        /// </summary>
        public bool IsSpare
        {
            get => _isSpare;
            set
            {
                if (_isSpare == value) return;
                _isSpare = value;
                NotifyOfPropertyChange(nameof(IsSpare));
            }
        }

        public bool HasErrors => CellErrors.Count > 0;

        /// <summary>Sets a cell by its column name; unknown names are ignored.</summary>
        public void SetCell(string column, string value)
        {
            switch (column)
            {
                case nameof(SampleName): SampleName = value; break;
                case nameof(RunId): RunId = value; break;
                case nameof(Temperature): Temperature = value; break;
                case nameof(ShearRate): ShearRate = value; break;
                case nameof(Viscosity): Viscosity = value; break;
                case nameof(StdDev): StdDev = value; break;
            }
        }

        /// <summary>Maps the row onto the reading the rest of the app holds.</summary>
        public Model.MeasurementProcessedData ToMeasurementProcessedData()
        {
            // A run ID that does not parse leaves 0.
            TryParseInt(_runId, out var runId);

            // SetCell turns null into "", so Trim never meets null here. Empty optional cells
            // (Temperature, StdDev) come out as 0.
            return new Model.MeasurementProcessedData
            {
                SampleName = _sampleName.Trim(),
                RunID = runId,
                SensorTemperature_C = ParseDoubleOrZero(_temperature),
                ShearRate_1_S = ParseDoubleOrZero(_shearRate),
                Viscosity_mPa_S = ParseDoubleOrZero(_viscosity),
                Std_Viscosity_mPa_S = ParseDoubleOrZero(_stdDev),
            };
        }

        // ----- Number parsing (invariant culture, so "." is the decimal separator) -----

        public static bool IsNumber(string text) => TryParseDouble(text, out _);

        /// <summary>
        /// NumberStyles.Float allows surrounding whitespace, a sign, a decimal point and an
        /// exponent, but no thousands separator or currency sign: "1e3" passes, while "1,5" and
        /// "$33.94" fail. The NaN and infinity checks reject "NaN" and "Infinity" text and anything
        /// that parses as infinite.
        /// </summary>
        private static bool TryParseDouble(string text, out double value)
            => double.TryParse(text?.Trim(), NumberStyles.Float,
                   CultureInfo.InvariantCulture, out value)
            && !double.IsNaN(value) && !double.IsInfinity(value);

        /// <summary>
        /// Only whole numbers within int range pass, so "1.0" fails. A leading sign is allowed, so
        /// negative run IDs pass validation; only 0 is refused.
        /// </summary>
        private static bool TryParseInt(string text, out int value)
            => int.TryParse(text?.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out value);

        private static double ParseDoubleOrZero(string text) => TryParseDouble(text, out var v) ? v : 0.0;

        // ----- Fields and validation -----

        private string _sampleName = "";
        private string _runId = "";
        private string _temperature = "";
        private string _shearRate = "";
        private string _viscosity = "";
        private string _stdDev = "";

        private void SetCell(ref string field, string value, string name)
        {
            // Null is stored as "", so IsBlank, Trim and the equality check below treat a cleared
            // cell the same as an empty one.
            if (value == null)
                value = "";
            if (field == value)
                return;

            field = value;
            NotifyOfPropertyChange(name);
            // IsBlank is derived, so it is raised on every change; the view model listens for it
            // to recompute validation.
            NotifyOfPropertyChange(nameof(IsBlank));
            Validate();
        }

        /// <summary>
        /// Flags what cannot be read as data: a required cell left empty, text that is not a number
        /// ("abc", "$33.94", "12a"), or a value out of range. An entirely blank row has no errors.
        /// </summary>
        private void Validate()
        {
            var errors = new Dictionary<string, string>();

            // A blank row gets an empty error set, which also clears errors left from before it
            // was emptied.
            if (!IsBlank)
            {
                if (string.IsNullOrWhiteSpace(_sampleName))
                    errors[nameof(SampleName)] = "Sample name is required";

                if (string.IsNullOrWhiteSpace(_runId))
                    errors[nameof(RunId)] = "Run ID is required";
                else if (!TryParseInt(_runId, out var runId))
                    errors[nameof(RunId)] = "Run ID must be a whole number";
                else if (runId == 0)
                    errors[nameof(RunId)] = "Run ID cannot be 0";

                CheckNumber(errors, _temperature, nameof(Temperature));
                CheckPositive(errors, _shearRate, nameof(ShearRate), "Shear rate");
                CheckPositive(errors, _viscosity, nameof(Viscosity), "Viscosity");
                CheckNumber(errors, _stdDev, nameof(StdDev));
                // Runs only when StdDev parsed. An empty StdDev reads as 0 and passes.
                if (!errors.ContainsKey(nameof(StdDev)) && ParseDoubleOrZero(_stdDev) < 0)
                    errors[nameof(StdDev)] = "Std dev cannot be negative"; // can be 0 but not less than 0
            }

            // Only a change is an event, or typing in a cell would redraw the whole grid on every keystroke.
            if (errors.Count == 0 && CellErrors.Count == 0)
                return;

            // A new dictionary replaces the old one; the old one is never changed in place.
            CellErrors = errors;
            NotifyOfPropertyChange(nameof(CellErrors));
            NotifyOfPropertyChange(nameof(HasErrors));
        }

        private static void CheckNumber(Dictionary<string, string> errors, string text, string column)
        {
            if (!string.IsNullOrWhiteSpace(text) && !IsNumber(text))
                errors[column] = "Not a number. Use a period as the decimal separator";
        }

        private static void CheckPositive(Dictionary<string, string> errors, string text, string column, string label)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                errors[column] = label + " is required";
                return;
            }
            if (!TryParseDouble(text, out var value))
            {
                errors[column] = "Not a number. Use a period as the decimal separator";
                return;
            }
            // Zero is refused: "0" fails, "0.001" passes.
            if (value <= 0)
                errors[column] = label + " must be greater than 0";
        }
    }
}
