using System;
using System.Collections.Generic;

namespace MelreTec.Model
{
    /// <summary>
    /// Stable identity of a summary row, independent of its current position in the sequence.
    /// Used to match recalc outputs (in calculation order) back to the summary rows (in their
    /// own order) and to refer to saved rows.
    /// </summary>
    /// <remarks>
    /// <b>Numeric values are normalised to +0d for hashing.</b> Equals compares the doubles with
    /// ==, so -0.0 and 0.0 are equal; GetHashCode maps -0.0 to +0d so that equal keys hash equally.
    /// </remarks>
    public readonly struct SummaryRowKey : IEquatable<SummaryRowKey>
    {
        /// <summary>
        /// Factories fill the parts they do not use with 0 or null. Keys from different factories
        /// for the same row are not equal, so only compare keys built by the same factory.
        /// </summary>
        private readonly string? _jobId;
        private readonly int _runId;
        private readonly double _shearRate;
        private readonly double _viscosity;
        private readonly int _segment;

        /// <summary>
        /// Private so that every key comes from one of the named factories.
        /// </summary>
        private SummaryRowKey(string? jobId, int runId, double shearRate, double viscosity, int segment)
        {
            _jobId = jobId;
            _runId = runId;
            _shearRate = shearRate;
            _viscosity = viscosity;
            _segment = segment;
        }

        /// <summary>Key for a run-level row: run identity only.</summary>
        public static SummaryRowKey Run(GroupReference r)
            => new SummaryRowKey(r.JobID, r.RunID, 0, 0, 0);

        /// <summary>Key for a run-level row of the current measurement summary data.</summary>
        public static SummaryRowKey Run(MeasurementSummaryData d)
            => new SummaryRowKey(d.ID, d.RunID, 0, 0, 0);

        /// <summary>Key for a run+shear+viscosity row.</summary>
        public static SummaryRowKey RunShearViscosity(GroupReference r)
            => new SummaryRowKey(r.JobID, r.RunID, r.ShearRate, r.Viscosity, 0);

        /// <summary>Key for a run+shear+viscosity row of the current measurement summary data.</summary>
        public static SummaryRowKey RunShearViscosity(MeasurementSummaryData d)
            => new SummaryRowKey(d.ID, d.RunID, d.ShearRate_1_S, d.Viscosity_mPa_S, 0);

        /// <summary>Key for a segmented row.</summary>
        public static SummaryRowKey RunShearViscositySegment(GroupReference r)
            => new SummaryRowKey(r.JobID, r.RunID, r.ShearRate, r.Viscosity, r.Segment);

        /// <summary>Key for a segmented row of the current measurement summary data.</summary>
        public static SummaryRowKey RunShearViscositySegment(MeasurementSummaryData d)
            => new SummaryRowKey(d.ID, d.RunID, d.ShearRate_1_S, d.Viscosity_mPa_S, d.Segment);

        /// <summary>
        /// Identity by shear rate and viscosity only, without the run. Not a row-fidelity key —
        /// those go through the Run / RunShear... factories.
        /// </summary>
        public static SummaryRowKey ShearViscosity(MeasurementSummaryData d)
            => new SummaryRowKey(null, 0, d.ShearRate_1_S, d.Viscosity_mPa_S, 0);

        /// <summary>
        /// Job ids compare ordinally and case-sensitively. Two null ids are equal.
        /// </summary>
        public bool Equals(SummaryRowKey other)
            => _runId == other._runId
               && _segment == other._segment
               && _shearRate == other._shearRate
               && _viscosity == other._viscosity
               && string.Equals(_jobId, other._jobId);

        public override bool Equals(object? obj)
            => obj is SummaryRowKey other && Equals(other);

        /// <summary>
        /// The doubles are normalised so that -0.0 and 0.0, which Equals treats as equal, also hash
        /// equally.
        /// </summary>
        public override int GetHashCode()
            => HashCode.Combine(_jobId, _runId, Norm(_shearRate), Norm(_viscosity), _segment);

        // Collapses -0.0 to +0d before hashing (see class docs for why this matters).
        private static double Norm(double v) => v == 0 ? 0d : v;
    }

    /// <summary>
    /// Both ToKeySet overloads turn a null sequence into an empty collection. Duplicate keys
    /// collapse to one entry.
    /// </summary>
    public static class SummaryRowKeyExtensions
    {
        public static HashSet<SummaryRowKey> ToKeySet(
            this IEnumerable<GroupReference>? rows,
            Func<GroupReference, SummaryRowKey> key)
        {
            var set = new HashSet<SummaryRowKey>();
            if (rows == null) return set;
            foreach (var r in rows) set.Add(key(r));
            return set;
        }

        public static HashSet<SummaryRowKey> ToKeySet(
            this IEnumerable<MeasurementSummaryData>? data,
            Func<MeasurementSummaryData, SummaryRowKey> key)
        {
            var set = new HashSet<SummaryRowKey>();
            if (data == null) return set;
            foreach (var d in data) set.Add(key(d));
            return set;
        }

        /// <summary>
        /// TryAdd keeps the first row for each key and drops later duplicates without throwing.
        /// Dictionary.Add would throw on them.
        /// </summary>
        public static Dictionary<SummaryRowKey, MeasurementSummaryData> ToFirstByKey(
            this IEnumerable<MeasurementSummaryData>? data,
            Func<MeasurementSummaryData, SummaryRowKey> key)
        {
            var dict = new Dictionary<SummaryRowKey, MeasurementSummaryData>();
            if (data == null) return dict;
            foreach (var d in data) dict.TryAdd(key(d), d);
            return dict;
        }
    }
}
