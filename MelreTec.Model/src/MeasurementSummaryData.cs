/*
 * Holds one summary row of a viscosity measurement for display and export, and raises change
 * notifications so bound views refresh. The four Param values feed text properties for
 * concentration, ionic strength, pH and a custom parameter. Their setters also raise notifications
 * for those texts, because the texts have no setters of their own. Many string properties format
 * the numeric readings, either to significant digits through the MelreTec.Common extension or to a
 * fixed number of decimal places. Static helpers build row keys from job, run, segment and index,
 * and Clone makes a copy that has no listeners and its own Segments list.
 */
using DevExpress.Xpf.Charts;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Windows.Media;
using MelreTec.Common;
using Brushes = System.Windows.Media.Brushes;

namespace MelreTec.Model
{
    public class MeasurementSummaryData : INotifyPropertyChanged
    {
        /// <summary>
        /// Offset added to the Celsius sensor temperature in InverseKelvin_1_K to get an absolute
        /// temperature.
        /// </summary>
        private const double CELSIUS_TO_KELVIN = 273.15;
        private DataState _state;
        private SolidColorBrush _backColor;
        private double? _param1;
        private double? _param2;
        private double? _param3;
        private double? _param4;
        private string _param1Name;
        private string _param2Name;
        private string _param3Name;
        private string _param4Name;
        private string _param1Units;
        private string _param2Units;
        private string _param3Units;
        private string _param4Units;

        /// <summary>
        /// Starts in the Ready state with Param1 to Param3 empty and the concentration fallback at
        /// 0. Assigning null through the setters raises nothing, because Nullable.Equals(null,
        /// null) is true. The back colour is a new brush built from the transparent colour, not the
        /// shared frozen instance from Brushes, so the brush can be modified later.
        /// </summary>
        public MeasurementSummaryData()
        {
            _state = DataState.Ready;
            Param1            = null;
            Param2            = null;
            Param3            = null;
            _concentration        = 0;
            BackColor = new SolidColorBrush(Brushes.Transparent.Color);
        }
        public bool     IsReadOnly          { get; set; }
        public string   ID                  { get; set; }
        public string   RowId               { get; set; }
        public string   CustomName          { get; set; }

        public int      RunID               { get; set; }

        public double? Param1
        {
            get { return _param1; }
            set
            {
                // Nullable.Equals compares both presence and value, so assigning the value already
                // stored raises no events.
                if (Nullable.Equals(_param1, value)) return;
                _param1 = value;
                OnPropertyChanged();
                // Concentration_mg_mL reads Param1 before its own fallback, so it changes whenever
                // Param1 changes. Bindings to it and to ConcentrationText need these extra
                // notifications.
                OnPropertyChanged("Concentration_mg_mL");
                OnPropertyChanged(nameof(ConcentrationText));
            }
        }

        public double? Param2
        {
            get { return _param2; }
            set
            {
                if (Nullable.Equals(_param2, value)) return;
                _param2 = value;
                OnPropertyChanged();
                // IonicStrengthText is built from Param2, so it must be re-read when Param2
                // changes.
                OnPropertyChanged(nameof(IonicStrengthText));
            }
        }

        public double? Param3
        {
            get { return _param3; }
            set
            {
                if (Nullable.Equals(_param3, value)) return;
                _param3 = value;
                OnPropertyChanged();
                // pHText is built from Param3.
                OnPropertyChanged(nameof(pHText));
            }
        }

        public double? Param4
        {
            get { return _param4; }
            set
            {
                if (Nullable.Equals(_param4, value)) return;
                _param4 = value;
                OnPropertyChanged();
                // CustomText shows this value, so it is notified here as well as from Param4Name
                // and Param4Units.
                OnPropertyChanged(nameof(CustomText));
            }
        }

        public string Param1Name
        {
            get { return _param1Name; }
            set
            {
                // Ordinal string equality, where null equals null, so re-assigning the same name
                // raises nothing.
                if (_param1Name == value) return;
                _param1Name = value;
                OnPropertyChanged();
            }
        }

        public string Param2Name
        {
            get { return _param2Name; }
            set
            {
                if (_param2Name == value) return;
                _param2Name = value;
                OnPropertyChanged();
            }
        }

        public string Param3Name
        {
            get { return _param3Name; }
            set
            {
                if (_param3Name == value) return;
                _param3Name = value;
                OnPropertyChanged();
            }
        }

        public string Param4Name
        {
            get { return _param4Name; }
            set
            {
                if (_param4Name == value) return;
                _param4Name = value;
                OnPropertyChanged();
                // The name is part of CustomText, so that text is notified too.
                OnPropertyChanged(nameof(CustomText));
            }
        }

        public string Param1Units
        {
            get { return _param1Units; }
            set
            {
                if (_param1Units == value) return;
                _param1Units = value;
                OnPropertyChanged();
            }
        }

        public string Param2Units
        {
            get { return _param2Units; }
            set
            {
                if (_param2Units == value) return;
                _param2Units = value;
                OnPropertyChanged();
            }
        }

        public string Param3Units
        {
            get { return _param3Units; }
            set
            {
                if (_param3Units == value) return;
                _param3Units = value;
                OnPropertyChanged();
            }
        }

        public string Param4Units
        {
            get { return _param4Units; }
            set
            {
                if (_param4Units == value) return;
                _param4Units = value;
                OnPropertyChanged();
                // The units are part of CustomText, so that text is notified too.
                OnPropertyChanged(nameof(CustomText));
            }
        }

        public double   FlowRate_ul_min     { get; set; }

        public double SensorTemperature_C     { get; set; }

        public double TargetSensorTemperature_C     { get; set; }
        public string   ChipID              { get; set; }

        /// <summary>
        /// Negative reciprocal of the absolute temperature. For example, 25 °C gives -1 / 298.15,
        /// about -0.003354. At exactly -273.15 °C the divisor is zero and the double result is
        /// negative infinity.
        /// </summary>
        public double InverseKelvin_1_K => -1 / (SensorTemperature_C + CELSIUS_TO_KELVIN);

        public double Viscosity_mPa_S       { get; set; }
        public double True_Viscosity_mPa_S  { get; set; }
        public double ShearRate_1_S         { get; set; }
        public double TrueShearRate_1_S     { get; set; }
        public double?  ShearStress_Pa      { get; set; }

        public double TargetShearRate_1_S         { get; set; }


        /// <summary>
        /// Param1 takes precedence. The setter only stores a fallback, used while Param1 is null,
        /// and raises no notification. Example: with Param1 = 2.5, setting this to 10 still reads
        /// 2.5; after Param1 becomes null it reads 10.
        /// </summary>
        public double Concentration_mg_mL
        {
            get
            {
                return Param1.HasValue ? Param1.Value : (_concentration);
            }
            set
            {
                _concentration = value;
            }
        }
        double _concentration;
        /// <summary>
        /// A row counts as reprocessed only when its processed viscosity is above 0.001, so 0 and
        /// tiny values count as not reprocessed.
        /// </summary>
        public bool IsReprocessed => ProcessedViscosity_mPa > 0.001;

        public string   SampleName          { get; set; }
        public string 	VialName 			    { get; set; }
        /// <summary>
        /// Returns an empty string for a null or blank vial name, or for one that is "0" after
        /// trimming. Otherwise it returns the trimmed name with a prefix, so " A3 " becomes " Vial:
        /// A3".
        /// </summary>
        public string VialNameDisplay
        {
            get
            {
                if (string.IsNullOrWhiteSpace(VialName)) return String.Empty;
                var tmp = VialName.Trim();
                if (String.Equals(tmp, "0", StringComparison.OrdinalIgnoreCase)) return String.Empty;
                return " Vial: " + tmp;
            }
        }
        public int      NumSegments         { get; set; }
        public double   StandardDeviation           { get; set; }
        public double   RelativeStandardDeviation   { get; set; }
        public double   EffectiveVolumeFraction     { get; set; }
        public double   RSDIV               { get; set; }
        public double   Range               { get; set; }
        public double ProcessedRange { get; set; }
        public string ProcessedRange_String => ProcessedRange.ToSignificantDigits(4);
        public double PercentRelativeRange  { get; set; }
        public double   ProcessedRelativeStandardDeviation { get; set; }
        /// <summary>
        /// Rounds to four decimal places rather than to significant digits, then formats with the
        /// current culture. Math.Round rounds midpoints to even by default, so 0.123456 shows as
        /// "0.1235".
        /// </summary>
        public string   ProcessedRelativeStandardDeviation_String   => Math.Round(ProcessedRelativeStandardDeviation, 4).ToString();
        public double   ProcessedStandardDeviation          { get; set; }
        /// <summary>
        /// Same as above but with five decimal places, so 0.0123456 shows as "0.01235".
        /// </summary>
        public string   ProcessedStandardDeviation_String                      => Math.Round(ProcessedStandardDeviation, 5).ToString();
        public string   DateTime            { get; set; }
        public string   ShortDescription    { get; set; }
        public string   Description         { get; set; }
        public string   User                { get; set; }
        public double   XAxisData           { get; set; }
        public double   YAxisData           { get; set; }

        public double   ShearRateStandardDeviation  { get; set; }
        public double   ShearRateRange              { get; set; }
        public double   TemperatureStandardDeviation{ get; set; }
        public double   TemperatureRange            { get; set; }

        public int      Segment             { get; set; }
        public List<int> Segments           { get; set; }

        public double   RSquareSlopFit      { get; set; }

        #region Percentage Full Scale

        public double?   PercentageFullScale    { get; set; }
        #endregion Percentage Full Scale

        #region Measurement Protocol

        public double ProcessedViscosity_mPa { get; set; }

        public double AvgApparentViscosity { get; set; }

        public double AvgProcessedViscosity { get; set; }

        public string AvgApparentViscosity_String => AvgApparentViscosity.ToSignificantDigits(4);

        #endregion

        #region Presentation

        /// <summary>
        /// Segment widened to double for consumers that take a double.
        /// </summary>
        public double Segment_Double
        {
            get { return Segment; }
        }

        /// <summary>
        /// Segment 0 is the average-row marker used by the row-key builders, so it shows as "-"
        /// instead of "0".
        /// </summary>
        public string   Segment_String      => Segment == 0 ? "-" : Segment.ToString();

        public string   NumSegments_String  => NumSegments == 0 ? "-" : NumSegments.ToString();

        public string ConcentrationText
        {
            get {
                // Empty unless the effective concentration, from Param1 or the fallback, is
                // strictly positive. Zero and negative values show nothing; other values use
                // current-culture formatting.
                return (this.Concentration_mg_mL > 0) ? "Conc. mg/mL: " + this.Concentration_mg_mL.ToString() : "";
            }
        }

        public string IonicStrengthText
        {
            // Empty only when Param2 is null, so a value of 0 still shows.
            get { return Param2.HasValue ? (("Ionic Strength, mM: " + Param2.Value.ToString())) : ""; }
        }

        public string pHText
        {
            get { return Param3.HasValue ? (("pH: " + Param3.Value.ToString())) : ""; }
        }

        public string CustomText
        {
            get
            {
                // Null name or units concatenate as empty strings. Example: name "Salt", units
                // "mM" and value 5 give "Salt, mM : 5".
                return Param4.HasValue ? (Param4Name + ", " + Param4Units + " : " + Param4.Value.ToString()) : "";
            }
        }

        /// <summary>
        /// Reading this getter also sets ToolTip as a side effect, so ToolTip matches State only
        /// after this property has been read. The two flagged states add a leading space to the
        /// text. All cases use two decimals and invariant culture, so 25 gives "25.00" normally and
        /// " 25.00" when flagged.
        /// </summary>
        public string   SensorTemperature_C_String
        {
            get
            {
                if (this.State == DataState.CVOutOfToleranceMinimum)
                {
                    this.ToolTip = "Temperature out of specified tolerance.  To average, turn off [Temperature Control].";
                    return String.Format(CultureInfo.InvariantCulture, " {0:0.00}", this.SensorTemperature_C);
                }
                else if (this.State == DataState.SampleExpanding)
                {
                    this.ToolTip = "Measurement was skipped (overpressure).  To average, turn off [Temperature Control].";
                    return String.Format(CultureInfo.InvariantCulture, " {0:0.00}", this.SensorTemperature_C);
                }
                this.ToolTip = null;
                return String.Format(CultureInfo.InvariantCulture, "{0:0.00}", this.SensorTemperature_C);
            }
        }
        /// <summary>
        /// Written by the SensorTemperature_C_String getter: a message for the two flagged states,
        /// null otherwise. Changing it raises no notification.
        /// </summary>
        public string   ToolTip             { get; set; }

        /// <summary>
        /// Goes through the static wrapper, which gives the same result as calling the extension
        /// directly, as the neighbouring properties do.
        /// </summary>
        public string   Viscosity_mPa_S_String => ToSignificantDigits(Viscosity_mPa_S, 4);
        public string   ShearRate_1_S_String => ShearRate_1_S.ToSignificantDigits(4);
        public string   True_Viscosity_mPa_S_String => ToSignificantDigits(True_Viscosity_mPa_S, 4);
        public string   TrueShearRate_1_S_String => TrueShearRate_1_S.ToSignificantDigits(4);
        public string   StandardDeviation_String => Math.Round(StandardDeviation, 5).ToString();
        public string   Range_String => Range.ToSignificantDigits(4);
        public string   RelativeStandardDeviation_String => Math.Round(RelativeStandardDeviation, 4).ToString();
        public string   ShearRateRange_String => ShearRateRange.ToSignificantDigits(4);
        public string   TemperatureRange_String => TemperatureRange.ToSignificantDigits(4);
        /// <summary>
        /// Stored as given. Nothing in this class derives it from the concentration.
        /// </summary>
        public double   InverseConcentration_mL_mg  { get; set; }
        public string   InverseConcentration_String => InverseConcentration_mL_mg.ToSignificantDigits(4);
        public string   ProcessedViscosity_mPa_S_String => ProcessedViscosity_mPa.ToSignificantDigits(4);

        // Export-only readings. The instrument values are null when the source did not record them.
        public string   ReprocessJobID      { get; set; }
        /// <summary>Share of the row's data that was reprocessed, as a fraction (0.25 = 25%).</summary>
        public double   ProcessedPercent    { get; set; }
        public double   SpecificViscosity_ulpha_V_1 { get; set; }
        /// <summary>Stored intrinsic viscosity; null when none was recorded.</summary>
        public double?  IntrinsicViscosity_dL_g { get; set; }
        public double?  Tau_LE0_Pa          { get; set; }
        public double?  Tau_HE0_Pa          { get; set; }
        public double?  TauCorrected_LE0_Pa { get; set; }
        public double?  Tau_0_Pa            { get; set; }
        public double?  ViscosityAtLE0_Pas  { get; set; }
        public double?  ViscosityAtHE0_Pas  { get; set; }
        public double?  ViscosityAtCorrectedLE0_Pas { get; set; }
        public double?  Viscosity_Pas       { get; set; }
        public double?  TBulk_C             { get; set; }
        public string   MeasurementMethod   { get; set; }
        public double?  PCParameter         { get; set; }
        public double?  VelocityCorrectionFactor { get; set; }
        public double?  MIV                 { get; set; }
        public double?  SpeedRatio          { get; set; }
        /// <summary>True when the measurement was skipped (overpressure), the state SensorTemperature_C_String flags.</summary>
        public bool     IsSkipped           => State == DataState.SampleExpanding;

        /// <summary>
        /// SolidColorBrush has no value equality, so this check compares references. Assigning a
        /// different brush with the same colour still raises BackColor.
        /// </summary>
        public SolidColorBrush BackColor
        {
            get { return _backColor; }
            set
            {
                if (_backColor == value) return;
                _backColor = value;
                if (PropertyChanged != null) PropertyChanged(this, new PropertyChangedEventArgs("BackColor"));
            }
        }
        #endregion

        public int      Index               { get; set; }

        public int MeasurementProtcolID { get; set; }

        /// <summary>
        /// Stable unique key for this report row. Built from JobID|RunID|Segment|Index.
        /// </summary>
        public static string BuildRowId(string jobId, int runId, int segment, int index)
        {
            // Average row: differentiate by index
            if (segment == 0)
                return $"{jobId}|{runId}|0|{index}";        // Segment == 0 ALWAYS for average rows

            // ----- NORMAL ROW -----
            return $"{jobId}|{runId}|{segment}|0";
        }

        // If you have a UI average bucket that spans multiple segments, final key might be:
        public static string BuildAveragedRowId(string jobId, int runId, IEnumerable<int> segments)
        {
            // A null sequence becomes empty, and the numbers are sorted so the key does not depend
            // on input order. Duplicates are kept. Example: job "J", run 7 and segments {3, 1, 2}
            // give "J|7|0|1+2+3"; null segments give "J|7|0|".
            var sorted = (segments ?? Enumerable.Empty<int>()).OrderBy(s => s);
            return $"{jobId}|{runId}|0|{string.Join("+", sorted)}";      // Segment == 0 ALWAYS for average rows
        }


        /// <summary>
        /// Static form of the significant-digits extension, for callers that use it as a plain
        /// method.
        /// </summary>
        public static string ToSignificantDigits(double value, int significantDigits) => value.ToSignificantDigits(significantDigits);

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// CallerMemberName fills in the calling property's name, so setters can call this without
        /// an argument. Dependent properties are passed by name.
        /// </summary>
        protected virtual void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        public DataState State      
        { 
            get  
            {
                return _state;
            } 
            set
            {
                // Assigning the current state raises nothing. Otherwise only "State" is raised.
                if (_state == value) return;
                _state = value;
                if (PropertyChanged != null) PropertyChanged(this, new PropertyChangedEventArgs("State")); 
            }
        }


        public MeasurementSummaryData Clone()
        {
            // MemberwiseClone copies every field, so the clone shares reference-type values such
            // as the BackColor brush. Strings are immutable, so sharing them is harmless.
            var summaryData = (MeasurementSummaryData)this.MemberwiseClone();
            // Make sure no event registrations carry over
            summaryData.PropertyChanged = null;

            // Deep-copy
            summaryData.Segments = (this.Segments == null) ? null : new List<int>(this.Segments);


            // The clone has no subscribers, so changes to it do not notify listeners of the
            // original. Its Segments list is separate, so adding to or removing from either list
            // leaves the other unchanged.
            return summaryData;
        }


    }
}
