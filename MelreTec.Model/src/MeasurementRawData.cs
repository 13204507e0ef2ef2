/*
 * Defines the categories a raw measurement sample can belong to, and the per-sample record. The
 * category type declares fixed instances with IDs 0 to 10, and FromId returns them from its
 * dictionary or throws on an unknown ID. A raw record holds sensor readings, four optional
 * pressures reachable by index, fit quality and fail reasons, and it equals another record only by
 * its timestamp string. Static helpers compute shear rate from flow rate and channel geometry, and
 * an R² value through the LinearFit routine.
 */
using MelreTec.Common;
using System;
using System.Linq;
using System.Collections.Generic;
using RSMath.ModelFit;

namespace MelreTec.Model
{

    public class MeasurementRawDataTypeEnum : Enumeration
    {
        protected MeasurementRawDataTypeEnum(int i, string name) : base(i, name) { }

        /// <summary>
        /// Initialise the dictionary of all Enumeration values of class type MeasurementRawDataTypeEnum.
        /// </summary>
        private static Dictionary<int, Enumeration> m_enumDictionary = new Dictionary<int, Enumeration>(7);

        /// <summary>
        /// Static fields initialize in text order, so m_enumDictionary is already created when
        /// these instances are constructed.
        /// </summary>
        public static readonly MeasurementRawDataTypeEnum before_steady_state = new MeasurementRawDataTypeEnum(0, "before steady state");
        public static readonly MeasurementRawDataTypeEnum after_steady_state = new MeasurementRawDataTypeEnum(1, "after steady state");
        public static readonly MeasurementRawDataTypeEnum during_pausing_time = new MeasurementRawDataTypeEnum(2, "during pausing time");
        public static readonly MeasurementRawDataTypeEnum priming = new MeasurementRawDataTypeEnum(3, "priming");
        public static readonly MeasurementRawDataTypeEnum others = new MeasurementRawDataTypeEnum(4, "other (standby etc.)");
        public static readonly MeasurementRawDataTypeEnum cleaning_with_previous_sample = new MeasurementRawDataTypeEnum(5, "cleaning with previous sample");
        public static readonly MeasurementRawDataTypeEnum mData_steady_priming = new MeasurementRawDataTypeEnum(6, "mData steady priming");
        public static readonly MeasurementRawDataTypeEnum cleaning_with_air = new MeasurementRawDataTypeEnum(7, "cleaning with air");
        public static readonly MeasurementRawDataTypeEnum cleaning_with_solvent_A = new MeasurementRawDataTypeEnum(8, "cleaning with solvent A");
        public static readonly MeasurementRawDataTypeEnum cleaning_with_solvent_B = new MeasurementRawDataTypeEnum(9, "cleaning with solvent B");
        public static readonly MeasurementRawDataTypeEnum cleaning_with_solvent_C = new MeasurementRawDataTypeEnum(10, "cleaning with solvent C");

        protected override Dictionary<int, Enumeration> EnumDictionary
        {
            get { return m_enumDictionary; }
        }

        /// <summary>
        /// Convert from int to type MeasurementRawDataTypeEnum.
        /// </summary>
        /// <param name="id">The enum index.</param>
        /// <returns>The matching MeasurementRawDataTypeEnum.</returns>
        public static MeasurementRawDataTypeEnum FromId(int id)
        {
            // An unknown ID throws KeyNotFoundException with the index in the message rather than
            // returning null.
            if (!m_enumDictionary.TryGetValue(id, out var result))
                throw new KeyNotFoundException("MeasurementRawDataTypeEnum does not contain enum index " + id.ToString());

            return (MeasurementRawDataTypeEnum)result;
        }

    }

    /// <summary>
    /// Equality and the hash code use only the DateTime string, so samples with the same timestamp
    /// string collapse into one in sets and dictionary keys.
    /// </summary>
    public class MeasurementRawData : IEquatable<MeasurementRawData>
    {
        private List<string> _failReason;

        public string ID { get; set; }

        public int RunID { get; set; }

        public int Segment { get; set; }

        public double SensorTemperature_c { get; set; }

        public double Viscosity_mPa_S { get; set; }

        public double Volume { get; set; }

        public double ShearRate_1_S { get; set; }

        public double? ShearStress_Pa { get; set; }

        public double? PressureS1_Pa { get; set; }

        public double? PressureS2_Pa { get; set; }

        public double? PressureS3_Pa { get; set; }

        public double? PressureS4_Pa { get; set; }

        public double RSquareSlopeFit { get; set; }

        public MeasurementRawDataTypeEnum MeasurementRawDataTypeId { get; set; }

        public string DateTime { get; set; }

        public List<string> FailReason
        {
            // Created lazily on first read, so the getter never returns null; assigning null just
            // yields a fresh empty list on the next read.
            get => _failReason ?? (_failReason = new List<string>());
            set
            {
                _failReason = value;
            }
        }

        public double DeltaViscosityToViscosity { get; set; }

        public double CumulativeDeltaViscosityToViscosity { get; set; }

        public double DeltaViscosityAfterOnSet { get; set; }

        public double PercentFullScaleP4 { get; set; }

        public MeasurementRawData()
        {
            // Segment starts at -1 until it is assigned.
            Segment = -1;
        }


        public string TimeSpan { get; set; }

        public MeasurementRawData Clone()
        {
            var clone = (MeasurementRawData)MemberwiseClone();
            // Fail reasons get a new list so that edits to the clone do not reach the original; a
            // null list stays null and is created lazily on the clone. The category instance and
            // the strings are shared.
            if (_failReason != null)
                clone._failReason = new List<string>(_failReason);

            return clone;
        }

        public bool Equals(MeasurementRawData other)
        {
            if (other == null)
                return false;

            if (ReferenceEquals(this, other))
                return true;

            // An ordinal, case-sensitive string comparison; a null DateTime on this instance
            // throws here.
            return DateTime.Equals(other.DateTime);
        }

        public override int GetHashCode()
        {
            // Hashes the same string that Equals compares, so changing DateTime while the record
            // is in a hashed collection makes it unfindable there.
            return DateTime.GetHashCode();
        }

/// <summary>
///	Calculates the shear rate from the flow rate and chip parameters. The value is rounded up to 4 digits after the comma.
///	<math> \gamma = 1e5 * dV_dt / (w  *  d^2) </math>
///	</summary>
		public static double CalculateShearRate(double flowRate_ul_min, double channelWidth_mm, double channelDepth_um) 
		{
			// Computes 1e5 × flow ÷ (width × depth²), then rounds up at the fourth decimal, e.g.
			// flow 10, width 3, depth 50 gives 133.3333…, then 1333334 after scaling and ceiling,
			// and finally 133.3334. A zero width or depth gives infinity, or NaN when the flow is
			// also zero.
			return Math.Ceiling(1e5 * flowRate_ul_min / (channelWidth_mm * channelDepth_um * channelDepth_um) * 1e4) / 1e4;
		}



        /// <summary>
        /// Calculates the coefficient of determination R^2 for a linear fit of y by x.
        /// </summary>
        /// <param name="x_data">Array with x values.</param>
        /// <param name="y_data">Array with y values, should have the same number of entries as x_data.</param>
        /// <returns>The coefficient of determination R_2.</returns>
        public static double CalR2(double[] x_data, double[] y_data)
        {
            var _data = new List<(double x, double y)>();
            int i = 0;
            // Pairs values by position while walking y, so x needs at least as many entries as y
            // or indexing throws; extra x values are ignored.
            foreach (double y in y_data)
            {
                _data.Add((x_data[i], y));
                i++;
            }
            var parameters = LinearFit.RunFit(_data);

            // Returns the third element of the tuple that RunFit gives back.
            return parameters.Item3;
        }

        public double? GetPressure(int sensorIndex)
        {
            // The index is zero-based: 0 maps to S1 through 3 to S4, and any other value throws. A
            // sensor without a reading returns null.
            switch (sensorIndex)
            {
                case 0:
                    return PressureS1_Pa;
                case 1:
                    return PressureS2_Pa;
                case 2:
                    return PressureS3_Pa;
                case 3:
                    return PressureS4_Pa;
                default:
                    throw new ArgumentOutOfRangeException(nameof(sensorIndex));
            }
        }

    }
}
