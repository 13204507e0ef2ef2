/*
 * Holds one processed measurement segment as a row that a view can bind to. It copies values from
 * a summary record, derives shear stress, and exposes formatted strings, cell texts and tooltips.
 * Most setters compare the new value first, then raise a change notification for the property and
 * for each computed text that reads it, so dependent cells refresh together. A negative viscosity
 * is read as an instrument-specific failure code; one private mapper produces both the failure
 * text and the tooltip. Notifications can be switched off for the calling thread through a
 * disposable token, then re-raised in bulk or for reprocess results only.
 */
using Newtonsoft.Json;
using MelreTec.Common;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations.Schema;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;

namespace MelreTec.Model
{
    /// <summary>
    /// Mapped to the MeasurementProcessedData table; the Column attributes below map ID and
    /// CustomName to the columns ID and Name.
    /// </summary>
    [Table("MeasurementProcessedData")]
    public class MeasurementProcessedData : INotifyPropertyChanged
    {
        private bool _isSelected;

        /// <summary>
        /// Starts with an empty pass/fail list so callers can add to it at once; the overload
        /// taking summary data does not chain to this one, so its list stays null.
        /// </summary>
        public MeasurementProcessedData()
        {
            PassFailDataCollection = new List<PassFailData>();
        }

        public MeasurementProcessedData(MeasurementSummaryData data)
        {
            // A null summary leaves every field at its default, including a null pass/fail list.
            if (data != null)
            {
                SampleName = data.SampleName;
                ID = data.ID;
                RunID = data.RunID;
                SensorTemperature_C = data.SensorTemperature_C;
                Viscosity_mPa_S = data.Viscosity_mPa_S;
                ShearRate_1_S = data.ShearRate_1_S;
                // Rows built from a summary start selected and in the Loaded state, with neither
                // extreme flag set.
                IsSelected = true;
                State = DataState.Loaded;
                DateTime = data.DateTime;
                // Shear stress in Pa is viscosity in mPa·s times shear rate in 1/s divided by
                // 1000, e.g. 2 mPa·s at 5000 1/s gives 10 Pa; it reads the two properties assigned
                // above, so it must stay after them.
                ShearStress_Pa = Viscosity_mPa_S * ShearRate_1_S / 1000.0;
                FlowRate_ul_min = data.FlowRate_ul_min;
                IsMaxViscosity = false;
                IsMinViscosity = false;
                TargetSensorTemperature_C = data.TargetSensorTemperature_C;
                TargetShearRate_1_S = data.TargetShearRate_1_S;
            }
        }

        public bool IsMaxViscosity { get; set; }

        public bool IsMinViscosity { get; set; }

        public bool IsSelected
        {
            get => _isSelected;
            set
            {
                // An unchanged value returns early, so a repeated assignment raises no
                // notification.
                if (_isSelected == value)
                {
                    return;
                }
                _isSelected = value;
                OnPropertyChanged(nameof(IsSelected));
            }
        }

        private bool _isLoadSelected;

        public bool IsLoadSelected
        {
            get => _isLoadSelected;
            set
            {
                if (_isLoadSelected == value)
                {
                    return;
                }
                _isLoadSelected = value;
                OnPropertyChanged(nameof(IsLoadSelected));
            }
        }

        /// <summary>
        /// Init-only and excluded from JSON; when true, the viscosity, shear-rate and temperature
        /// cells go blank and the tooltip reports no data.
        /// </summary>
        [JsonIgnore]
        public bool IsSkippedSegment { get; init; }

        public bool IsDirty
        {
            get;
            set;
        }

        public bool IsReprocessed { get; set; }

        public bool IsFiltered { get; set; }

        public bool IsReprocessOptionSelected { get; set; }
        public bool IsValid { get; set; }
        /// <summary>
        /// Backed by the public _state field further down; writing that field directly skips this
        /// setter and its notification.
        /// </summary>
        public DataState State
        {
            get => _state;
            set
            {
                if (_state == value)
                {
                    return;
                }
                _state = value;
                OnPropertyChanged(nameof(State));
            }
        }

        [Column("ID")]
        public string ID
        {
            get; set;
        }
        [Column("Name")]
        public string CustomName
        {
            get; set;
        }
        public int RunID
        {
            get => _runID;
            set
            {
                if (_runID == value)
                    return;
                else
                {
                    _runID = value;
                    OnPropertyChanged("RunID");
                }
            }
        }

        public int Segment
        {
            get; set;
        }

        private double _sensorTemperature_C;

        public double SensorTemperature_C
        {
            get => _sensorTemperature_C;
            set
            {
                // Also re-announces the temperature string and its cell text, since both are
                // computed from this value.
                if (_sensorTemperature_C != value)
                {
                    _sensorTemperature_C = value;
                    OnPropertyChanged(nameof(SensorTemperature_C));
                    OnPropertyChanged(nameof(SensorTemperature_C_String));
                    OnPropertyChanged(nameof(SensorTemperatureCellText));
                }
            }
        }

        private double _viscosity_mPa_s;
        public double Viscosity_mPa_S
        {
            get => _viscosity_mPa_s;
            set
            {
                // Every failure flag and cell text that goes through ShowsNoValue depends on
                // viscosity, so all of them are re-announced here along with the viscosity string
                // and failure text.
                if (_viscosity_mPa_s != value)
                {
                    _viscosity_mPa_s = value;
                    OnPropertyChanged(nameof(Viscosity_mPa_S));
                    OnPropertyChanged(nameof(Viscosity_mPa_S_String));
                    OnPropertyChanged(nameof(HasViscosityFailure));
                    OnPropertyChanged(nameof(ViscosityFailureText));
                    OnPropertyChanged(nameof(IsViscosityMissing));
                    OnPropertyChanged(nameof(ViscosityCellText));
                    OnPropertyChanged(nameof(ShearRateCellText));
                    OnPropertyChanged(nameof(SensorTemperatureCellText));
                    OnPropertyChanged(nameof(PercentageFullScaleCellText));
                }
            }
        }

        /// <summary>
        /// Negative value indicates failure in measurement for m-VROC and m-VROC II
        /// </summary>
        public bool HasViscosityFailure => Viscosity_mPa_S < 0;

        /// <summary>
        /// Zero viscosity indicates no data from the instrument 
        /// </summary>
        public bool IsViscosityMissing => Viscosity_mPa_S == 0;

        /// <summary>
        /// Human-readable reason for a negative viscosity failure code, or empty when the viscosity is valid. The interpretation depends on <see cref="Instrument"/>,
        /// since the instruments use different (and conflicting) sets of codes.
        /// </summary>
        public string ViscosityFailureText => DescribeViscosityFailure(Viscosity_mPa_S, Instrument).Item1;

        /// <summary>
        /// Text to display in the viscosity cell.
        /// </summary>
        public string ViscosityCellText
        {
            // Skipped segments show blank, zero viscosity shows the dash, and anything else,
            // including a negative failure code, shows the formatted number with its max/min
            // padding.
            get
            {
                if (IsSkippedSegment)
                {
                    return "";
                }
                return IsViscosityMissing ? NoValueText : Viscosity_mPa_S_String;
            }
        }

        /// <summary>
        /// Text to display in the shear-rate cell.
        /// </summary>
        public string ShearRateCellText
        {
            get
            {
                if (IsSkippedSegment)
                {
                    return "";
                }
                // The dash appears only when the shear rate is exactly zero and the viscosity is
                // zero or negative; a zero shear rate beside a valid viscosity still goes through
                // ShearRate_1_String.
                return ShowsNoValue(ShearRate_1_S) ? NoValueText : ShearRate_1_String;
            }
        }

        /// <summary>
        /// Text to display in the sensor-temperature cell.
        /// </summary>
        public string SensorTemperatureCellText
        {
            get
            {
                if (IsSkippedSegment)
                {
                    return "";
                }
                // Same rule as the shear-rate cell, applied to the sensor temperature.
                return ShowsNoValue(SensorTemperature_C) ? NoValueText : SensorTemperature_C_String;
            }
        }

        /// <summary>
        /// Text to display in the %FS cell.
        /// </summary>
        public string PercentageFullScaleCellText
        {
            get
            {
                // A null %FS gives blank text rather than the dash, and this cell does not check
                // IsSkippedSegment; a value prints with one decimal in the current culture, e.g.
                // 12.345 becomes "12.3".
                if (PercentageFullScale == null)
                {
                    return "";
                }
                return ShowsNoValue(PercentageFullScale.Value) ? NoValueText : PercentageFullScale.Value.ToString("F1");
            }
        }

        ///  True only for the MicroViscPro LabMax CSV flow. The viscosity failure-code mapping and
        ///  tooltip text depend on this, since CSV files carry no chip ID.
        public bool IsMicroViscProSource { get; set; }

        /// <summary>
        /// Instrument that produced this data, used to interpret failure codes. Derived from the
        /// chip ID, except for MicroViscPro LabMax CSVs, which carry no chip ID and are
        /// flagged via <see cref="IsMicroViscProSource"/>.
        /// </summary>
        public MeasurementInstrument Instrument => IsMicroViscProSource ? MeasurementInstrument.MicroViscPro : MeasurementInstruments.FromChipId(ChipId);

        /// <summary>
        /// A reading counts as absent only when it is exactly zero and the viscosity itself is zero
        /// or negative.
        /// </summary>
        private bool ShowsNoValue(double value) =>
            value == 0 && (HasViscosityFailure || IsViscosityMissing);

        /// <summary>
        /// Maps a negative viscosity failure code to its human-readable reason and tooltip text.
        /// </summary>
        private static (string Text, string Tooltip) DescribeViscosityFailure(double viscosity, MeasurementInstrument instrument)
        {
            // A non-negative viscosity is not a failure and yields two empty strings.
            if (viscosity >= 0)
            {
                return ("", "");
            }

            // On MicroViscPro every negative value, even one that matches a code below, maps to
            // the generic invalid-value pair.
            if (instrument == MeasurementInstrument.MicroViscPro)
            {
                return InvalidViscosity;
            }

            // Instruments that are neither Initium nor m-VROC II take the third branch of each
            // code that differs, and its tooltip covers both meanings.
            bool isInitium = instrument == MeasurementInstrument.Initium;
            bool isVRoc = instrument == MeasurementInstrument.MVROCII;

            // Codes -1, -4 and -5 depend on the instrument, and the rest read the same everywhere.
            // Matching is on exact double constants, so -8.01 is its own case while something like
            // -8.5 falls to the invalid pair. For example, -4 gives "AI disqualified" on Initium,
            // "Signal too weak" on m-VROC II and "Skipped" elsewhere.
            return viscosity switch
            {
                -1 => ("No reading", isInitium
                    ? "Failed to get viscosity from firmware"
                    : isVRoc
                        ? "Steady state was not reached. Possible causes are too little sample, an air bubble in the syringe, a dirty or damaged chip, or an unstable sample."
                        : "No viscosity reading for this segment"),
                -2 => ("Over pressure", "Failed to get viscosity due to over pressure"),
                -3 => ("Under pressure", "The signal was below 2% of full scale pressure. A lower full scale chip is recommended."),
                -4 => isInitium
                    ? ("AI disqualified", "Failed to get viscosity due to AI Disqualification")
                    : isVRoc
                        ? ("Signal too weak", "The flow rate could not be run because the signal was below 2% of full scale pressure. A lower full scale chip is recommended.")
                        : ("Skipped", "Segment was skipped. On Initium the segment failed AI qualification; on m-VROC II the signal was below 2% of full scale pressure."),
                -5 => isInitium
                    ? ("Outside %FS range", "Segment was skipped as Level is outside %FS range")
                    : isVRoc
                        ? ("Over pump limit", "The %FS level could not be run because its flow rate exceeds the pump's maximum.")
                        : ("Skipped", "Segment was skipped. On Initium the level is outside the %FS range; on m-VROC II its flow rate exceeds the pump's maximum."),
                -6 => ("Low retrieval volume", "Not enough sample volume. Try rerunning with more sample and a larger retrieval volume."),
                -7 => ("Chip pressure limit", "The flow rate could not be run because the chip could over pressure. A higher full scale chip is recommended."),
                -8 => ("Low loaded volume", "The flow rate could not be run because the loaded volume was lower than expected. Try rerunning with more sample."),
                -8.01 => ("Low loaded volume", "The %FS level could not be run because the loaded volume was lower than expected. Try rerunning with more sample."),
                -9 => ("Aborted", "Job was aborted"),
                _ => InvalidViscosity
            };
        }

        public double ProcessedViscosity_mPa_S
        {
            get;
            set;
        }

        public double OnSetMethod
        {
            get;
            set;
        }

        public double OnSetTime
        {
            get;
            set;
        }

        public double DispensedVolumeAtOnSetTime
        {
            get;
            set;
        }

        public double InitialCumDeltaViscOverVisc
        {
            get;
            set;
        }

        public double MinCumDeltaViscOverVisc
        {
            get;
            set;
        }

        public string MinCumDeltaViscOverViscTime
        {
            get;
            set;
        }

        public double MaxCumDeltaViscOverVisc
        {
            get;
            set;
        }

        public string MaxCumDeltaViscOverViscTime
        {
            get;
            set;
        }

        public double MaxDeltaViscosityAfterOnSet
        {
            get;
            set;
        }

        public string MaxDeltaViscosityAfterOnSetTime
        {
            get;
            set;
        }

        public double MinDeltaViscosityAfterOnSet
        {
            get;
            set;
        }

        public string MinDeltaViscosityAfterOnSetTime
        {
            get;
            set;
        }

        public int QualityType
        {
            get;
            set;
        }

        /// <summary>
        /// The processed-result properties above are plain auto-properties that raise no
        /// notification, so a view sees new values only through RaiseAllPropertiesChanged.
        /// </summary>
        public string ProcessedViscosity_mPa_S_String => ProcessedViscosity_mPa_S.ToSignificantDigits(4);

        public double Std_ProcessedViscosity_mPa_S
        {
            get;
            set;
        }

        public string Std_ProcessedViscosity_mPa_S_String
        {
            get { return Std_ProcessedViscosity_mPa_S.ToSignificantDigits(4); }
        }

        private double _std_Viscosity_mPa_S;

        public double Std_Viscosity_mPa_S
        {
            get { return _std_Viscosity_mPa_S; }
            set
            {
                // Also re-announces the string form, which formats this value.
                if (_std_Viscosity_mPa_S != value)
                {
                    _std_Viscosity_mPa_S = value;
                    OnPropertyChanged(nameof(Std_Viscosity_mPa_S));
                    OnPropertyChanged(nameof(Std_Viscosity_mPa_S_String));
                }
            }
        }

        public string Std_Viscosity_mPa_S_String
        {
            get { return Std_Viscosity_mPa_S.ToSignificantDigits(4); }
        }

        private double _avgViscosity;

        public double AvgViscosity_mPa_S
        {
            // The getter rounds to three decimals while the string form below formats the
            // unrounded field, e.g. 0.0012345 reads as 0.001 here; the setter raises nothing.
            get => Math.Round(_avgViscosity, 3);
            set => _avgViscosity = value;
        }

        private double _avgProcessedViscosity;
        public double AvgProcessedViscosity_mPa_S
        {
            get => Math.Round(_avgProcessedViscosity, 3);
            set => _avgProcessedViscosity = value;
        }

        private double _shearRate_1_S;

        public double ShearRate_1_S
        {
            get => _shearRate_1_S;
            set
            {
                if (_shearRate_1_S != value)
                {
                    _shearRate_1_S = value;
                    OnPropertyChanged(nameof(ShearRate_1_S));
                    OnPropertyChanged(nameof(ShearRate_1_String));
                    OnPropertyChanged(nameof(ShearRateCellText));
                }
            }
        }

        /// <summary>
        /// Formats the raw field, not the rounded property; RaiseReprocessResultsChanged is what
        /// announces this string.
        /// </summary>
        public string AvgViscosity_mPa_S_String => _avgViscosity.ToSignificantDigits(4);

        public string AvgProcessedViscosity_mPa_S_String => _avgProcessedViscosity.ToSignificantDigits(4);

        /// <summary>
        /// Always two decimals with the invariant culture, e.g. 36.5 gives "36.50" whatever the
        /// user's locale.
        /// </summary>
        public string SensorTemperature_C_String => string.Format(CultureInfo.InvariantCulture, "{0:0.00}", SensorTemperature_C);

        public string ShearRate_1_String => _shearRate_1_S.ToSignificantDigits(4);

        /// <summary>
        /// Skipped segments get a fixed message before any failure decoding; otherwise this is the
        /// tooltip half of the shared mapper, which is empty for a non-negative viscosity.
        /// </summary>
        public string ToolTip
        {
            get
            {
                if (IsSkippedSegment)
                {
                    return "The instrument recorded no data for this segment";
                }
                return DescribeViscosityFailure(Viscosity_mPa_S, Instrument).Tooltip;
            }
        }

        public string Viscosity_mPa_S_String
        {
            get
            {
                // The flags add leading spaces only: one for max, two for min, three if both are
                // set. Changing a flag raises no notification, so the padding shows once viscosity
                // changes or a bulk refresh runs.
                var result = Viscosity_mPa_S.ToSignificantDigits(4);
                if (IsMaxViscosity)
                    result = " " + result;
                if (IsMinViscosity)
                    result = "  " + result;
                return result;
            }
        }

        public double? ShearStress_Pa
        {
            get;
            set;
        }

        public double FlowRate_ul_min
        {
            get;
            set;
        }

        public double? PercentageFullScale
        {
            get;
            set;
        }

        public double MeasuredVolume_ul
        {
            get;
            set;
        }

        public double LoadedVolume_ul
        {
            get;
            set;
        }

        private double _rSquareSlopFit;

        public double RSquareSlopFit
        {
            get => _rSquareSlopFit;
            set
            {
                // Compares the raw incoming value but stores it rounded to four decimals, e.g.
                // 0.987654 is kept as 0.9877, so assigning the same unrounded value again passes
                // the check and raises again.
                if (_rSquareSlopFit != value)
                {
                    _rSquareSlopFit = Math.Round(value, 4);
                    OnPropertyChanged(nameof(RSquareSlopFit));
                }
            }
        }

        public double SyringeTemperature_C
        {
            get;
            set;
        }

        public double TrayTemperature_C
        {
            get;
            set;
        }

        public double Ph
        {
            get;
            set;
        }
        /// <summary>
        /// The getter returns a padded, date-only display string, while the setter stores the full
        /// stamp; RealDateTime parses the full value, and ToString uses this trimmed form.
        /// </summary>
        public string DateTime
        {
            get
            {
                string temp;
                // Only a 17-character "MM/dd/yy HH:mm:ss" or 21-character "MM/dd/yy HH:mm:ss.fff"
                // value is shown. Keeping the first 9 characters leaves "MM/dd/yy " padded to 10.
                // Any other length displays as 10 blanks.
                if (!string.IsNullOrEmpty(_dateTime) && (_dateTime.Length == 17 || _dateTime.Length == 21))
                {
                    try
                    {
                        temp = _dateTime.Substring(0, 9).PadRight(10);
                    }
                    catch (Exception)
                    {
                        temp = "".PadRight(10);
                    }
                }
                else
                    return "".PadRight(10);
                return temp;
            }
            set => _dateTime = value;
        }

        /// <summary>
        /// The DateTime format written into the MeasurementProcessedData table's DateTime column.
        /// Rows without the ".fff" still parse via <see cref="StoredDateTimeFormats"/>.
        /// </summary>
        public const string StoredDateTimeFormat = "MM/dd/yy HH:mm:ss.fff";
        /// <summary>
        /// RealDateTime tries these in order: first with milliseconds, then without.
        /// </summary>
        public static readonly string[] StoredDateTimeFormats = new[] { StoredDateTimeFormat, "MM/dd/yy HH:mm:ss" };

        /// <summary>
        /// gets the datatime in system format
        /// </summary>
        public DateTime RealDateTime
        {
            get
            {
                DateTime result;
                try
                {
                    // A single space stands for no stamp and gives default(DateTime).
                    if (_dateTime != " ")
                    {
                        // The stored formats are tried first, independent of the current culture.
                        if (System.DateTime.TryParseExact(_dateTime, StoredDateTimeFormats,
                                CultureInfo.InvariantCulture, DateTimeStyles.None, out var stamp))
                        {
                            result = stamp;
                        }
                        else
                        {
                            // Fall back to culture-dependent parsing.
                            result = Convert.ToDateTime(_dateTime);
                        }
                    }
                    else
                        result = default(DateTime);
                }
                catch (Exception)
                {
                    result = default(DateTime);
                }
                return result;
            }
        }

        public string Description
        {
            get;
            set;
        }

        /// <summary>
        /// An exact, case-sensitive match against the "Custom Entry" constant.
        /// </summary>
        public bool IsCustomEntry => Description == CustomEntryDescription;

        private string _failedReason = "";
        public string FailedReason
        {
            get => _failedReason;
            set
            {
                // Unlike most setters here, this one raises on every assignment, even when the
                // value is unchanged; ReprocessComments below does the same.
                _failedReason = value;
                OnPropertyChanged("FailedReason");
            }
        }

        private string _reprocessComments = "";
        public string ReprocessComments
        {
            get => _reprocessComments;
            set
            {
                _reprocessComments = value;
                OnPropertyChanged("ReprocessComments");
            }
        }

        /// <summary>
        /// Takes the trimmed first line; splitting on both CR and LF makes CRLF text stop at the
        /// CR, e.g. "Run A\r\nnotes" gives "Run A". A null description gives null.
        /// </summary>
        public string JobDescription => Description?.Split('\n', '\r')[0].Trim();

        public string ShortDescription
        {
            get
            {
                // The result is always exactly 20 characters: short text is padded right and long
                // text is cut, e.g. a 25-character first line keeps its first 20.
                string jobDescription = JobDescription;
                if (!string.IsNullOrEmpty(jobDescription))
                {
                    if (jobDescription.Length <= 20)
                    {
                        return jobDescription.PadRight(20);
                    }
                    return jobDescription.Substring(0, 20).PadRight(20);
                }
                return "".PadRight(20);
            }
        }

        private double _concentration_mg_mL;

        public double Concentration_mg_mL
        {
            get { return _concentration_mg_mL; }
            set { _concentration_mg_mL = value; }
        }

        public string User
        {
            get;
            set;
        }

        public string ChipId
        {
            get;
            set;
        }

        public string MeasurementProtocolName
        {
            get;
            set;
        }
        public string AutoSamplerProtocolName
        {
            get;
            set;
        }
        public string CleaningProtocolName
        {
            get;
            set;
        }
        public string RecipeName
        {
            get;
            set;
        }
        public string ManualSamplerProtocolName
        {
            get;
            set;
        }

        // Returns the autosampler protocol if set, otherwise the manual sampler protocol
        public string LoadingProtocolName
        {
            get
            {
                if (String.IsNullOrEmpty(AutoSamplerProtocolName))
                    return ManualSamplerProtocolName;
                else
                    return AutoSamplerProtocolName;
            }
        }


        private string _vialName;

        public string VialName
        {
            get { return _vialName; }
            set
            {
                if (_vialName != value)
                {
                    // Also re-announces VialNameDisplay, which is derived from this field.
                    _vialName = value;
                    OnPropertyChanged("VialName");
                    OnPropertyChanged(nameof(VialNameDisplay));
                }
            }
        }
        /// <summary>
        /// For display, determines if Vial Name should be suppressed (e.g. empty, zero, or zero-like)
        /// </summary>
        public string VialNameDisplay
        {
            get
            {
                // Blank, whitespace-only or "0" after trimming is hidden; anything else is trimmed
                // and prefixed, e.g. " 12 " becomes " Vial: 12" with its leading space.
                if (string.IsNullOrWhiteSpace(_vialName))
                {
                    return "";
                }

                var vial = _vialName.Trim();
                if (string.Equals(vial, "0", StringComparison.OrdinalIgnoreCase))
                {
                    return "";
                }

                return " Vial: " + vial;
            }
        }


        private string _sampleName;

        public string SampleName
        {
            get { return _sampleName; }
            set
            {
                if (_sampleName != value)
                {
                    _sampleName = value;
                    OnPropertyChanged("SampleName");
                }
            }
        }
        public string DisplaySampleName
        {
            // Falls back from sample name to vial to run number, e.g. vial "A3" gives "Vial A3",
            // and with neither, RunID 7 gives "Run 7". The vial test uses the raw name, so a vial
            // of "0" still shows here although VialNameDisplay hides it.
            get
            {
                if (!string.IsNullOrWhiteSpace(SampleName))
                    return SampleName;

                if (!string.IsNullOrWhiteSpace(VialName))
                    return $"Vial {VialName}";

                return $"Run {RunID}";
            }
        }
        public double Rate
        {
            get;
            set;
        }

        public double TargetShearRate_1_S
        {
            get;
            set;
        }

        public double TargetSensorTemperature_C
        {
            get;
            set;
        }

        public int Priming
        {
            get;
            set;
        }

        public const string CustomEntryDescription = "Custom Entry";

        public int SegmentHasSampleRetrieval
        {
            get;
            set;
        }


        /// <summary>
        /// Public backing field of State; MemberwiseClone copies it with the rest.
        /// </summary>
        public DataState _state;

        /// <summary>
        /// Space-separated dump in default formatting; DateTime here is the date-only display form,
        /// and null nullable values print as nothing.
        /// </summary>
        public override string ToString()
        {
            return $"{RunID} {Segment} {SensorTemperature_C} {Viscosity_mPa_S} {ShearRate_1_S} {ShearStress_Pa} {FlowRate_ul_min} {PercentageFullScale} {MeasuredVolume_ul} {LoadedVolume_ul} {RSquareSlopFit} {SyringeTemperature_C} {TrayTemperature_C} {DateTime}";
        }

        public List<PassFailData> PassFailDataCollection { get; set; }

        public MeasurementProcessedData Clone()
        {
            // MemberwiseClone also copies the event delegate, so it is cleared to keep the
            // original's listeners from hearing the clone. The pass/fail list is rebuilt with
            // cloned items, and null entries stay null; strings and other references are shared.
            var clone = (MeasurementProcessedData)MemberwiseClone();
            clone.PropertyChanged = null;
            clone.PassFailDataCollection = PassFailDataCollection == null ? null : PassFailDataCollection.Select(p => p?.Clone()).ToList();
            return clone;
        }

        /// <summary>
        /// Starts empty, so the DateTime getter returns ten blanks until a stamp is set.
        /// </summary>
        private string _dateTime = "";

        /// <summary>
        /// The dash shown in a cell when ShowsNoValue judges the value absent.
        /// </summary>
        private const string NoValueText = "–";

        // Negative viscosity that matches no known failure code.
        private static readonly (string Text, string Tooltip) InvalidViscosity = ("Invalid value", "Negative viscosity that is not a known failure code");
        private int _runID;

        //  Set per-thread while notifications are suppressed
        [ThreadStatic]
        private static bool _notificationsSuppressed;

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Disables <see cref="INotifyPropertyChanged"/> notifications on the calling thread until the
        /// returned token is disposed.
        /// </summary>
        public static IDisposable SuppressNotificationsOnCurrentThread() => new NotificationSuppressor();

        /// <summary>
        /// Raises change notification for every property on the <see cref="MeasurementProcessedData"/>,
        /// bypassing <see cref="_notificationsSuppressed"/>. Used once after a headless reprocess so
        /// any view still listening picks the refreshed values up.
        /// </summary>
        public void RaiseAllPropertiesChanged() => OnPropertyChanged(string.Empty);

        /// <summary>
        /// Raises change notification for only the properties written by reprocessing, so a single
        /// consolidated refresh does not re-fire the unrelated properties
        /// RaiseAllPropertiesChanged would.
        /// </summary>
        public void RaiseReprocessResultsChanged()
        {
            // These names are string literals and must be kept in step with the property names by
            // hand.
            OnPropertyChanged("State");
            OnPropertyChanged("RSquareSlopFit");
            OnPropertyChanged("AvgViscosity_mPa_S_String");
            OnPropertyChanged("AvgProcessedViscosity_mPa_S_String");
            OnPropertyChanged("FailedReason");
        }

        protected virtual void OnPropertyChanged(string propertyName)
        {
            // The per-thread flag silences every notification, including those from
            // RaiseAllPropertiesChanged and RaiseReprocessResultsChanged. By the
            // INotifyPropertyChanged convention, the empty name used for the bulk refresh means
            // all properties changed.
            if (_notificationsSuppressed)
                return;

            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// <see cref="IDisposable"/> returned by <see cref="MeasurementProcessedData.SuppressNotificationsOnCurrentThread"/>;
        /// restores notification delivery (to its previous value, so suppression nests safely) on dispose.
        /// </summary>
        private sealed class NotificationSuppressor : IDisposable
        {
            private readonly bool _previous;

            public NotificationSuppressor()
            {
                // Saves the previous flag so that disposing an inner token inside an outer one
                // leaves suppression on. Because the flag is per-thread, each token must be
                // disposed on the thread that created it, in reverse order of creation.
                _previous = _notificationsSuppressed;
                _notificationsSuppressed = true;
            }

            /// <summary>
            /// Restores the saved value rather than clearing the flag.
            /// </summary>
            public void Dispose() => _notificationsSuppressed = _previous;
        }
    }

}
