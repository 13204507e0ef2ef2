/*
 * A fixed lookup table of needle tube sizes, where each row pairs a gauge with a wall-thickness
 * code and a minimum inside diameter. Gauges is derived once from that table. GetWalls and Find
 * select rows by gauge and wall code, while EntriesWithNeedleID and TryFindByNeedleID go the other
 * way, from a diameter back to rows. WallOrder sets the RW, TW, ETW, UTW ordering that both
 * GetWalls and TryFindByNeedleID sort by.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace MelreTec.ViewModel
{
    /// <summary>
    /// Hypodermic needle tube sizes per ISO 9626 (gauges 10–34).
    /// </summary>
    public static class Iso9626NeedleTable
    {
        public class Entry
        {
            public Entry(int gauge, string wallCode, string wallDisplayName, double idMin)
            {
                Gauge = gauge;
                WallCode = wallCode;
                WallDisplayName = wallDisplayName;
                IDMin = idMin;
            }

            public int Gauge { get; }

            /// <summary>RW = regular, TW = thin, ETW = extra thin, UTW = ultra thin.</summary>
            public string WallCode { get; }

            public string WallDisplayName { get; }

            /// <summary>Minimum inside diameter.</summary>
            public double IDMin { get; }

            /// <summary>
            /// Joins code and name, for example "TW · Thin wall".
            /// </summary>
            public string WallDisplayText => WallCode + " · " + WallDisplayName;
        }

        /// <summary>
        /// Array.IndexOf returns -1 for a code not in this array, so such a code would sort before
        /// RW wherever this order is used.
        /// </summary>
        private static readonly string[] WallOrder = { "RW", "TW", "ETW", "UTW" };

        /// <summary>
        /// Rows run from gauge 34 down to 10. Several diameters repeat across gauges, such as 0.133
        /// at 30, 29 and 28 RW, or 0.190 at 30 ETW, 29 TW and 28 TW, so a diameter lookup can match
        /// more than one row.
        /// </summary>
        public static readonly IReadOnlyList<Entry> Entries = new List<Entry>
        {
            new Entry(34, "RW", "Regular wall", 0.064),
            new Entry(34, "TW", "Thin wall", 0.091),
            new Entry(34, "ETW", "Extra thin wall", 0.105),
            new Entry(33, "RW", "Regular wall", 0.089),
            new Entry(33, "TW", "Thin wall", 0.105),
            new Entry(33, "ETW", "Extra thin wall", 0.125),
            new Entry(32, "RW", "Regular wall", 0.089),
            new Entry(32, "TW", "Thin wall", 0.105),
            new Entry(32, "ETW", "Extra thin wall", 0.125),
            new Entry(32, "UTW", "Ultra thin wall", 0.146),
            new Entry(31, "RW", "Regular wall", 0.114),
            new Entry(31, "TW", "Thin wall", 0.125),
            new Entry(31, "ETW", "Extra thin wall", 0.146),
            new Entry(31, "UTW", "Ultra thin wall", 0.176),
            new Entry(30, "RW", "Regular wall", 0.133),
            new Entry(30, "TW", "Thin wall", 0.165),
            new Entry(30, "ETW", "Extra thin wall", 0.190),
            new Entry(30, "UTW", "Ultra thin wall", 0.240),
            new Entry(29, "RW", "Regular wall", 0.133),
            new Entry(29, "TW", "Thin wall", 0.190),
            new Entry(29, "ETW", "Extra thin wall", 0.240),
            new Entry(29, "UTW", "Ultra thin wall", 0.265),
            new Entry(28, "RW", "Regular wall", 0.133),
            new Entry(28, "TW", "Thin wall", 0.190),
            new Entry(27, "RW", "Regular wall", 0.184),
            new Entry(27, "TW", "Thin wall", 0.241),
            new Entry(26, "RW", "Regular wall", 0.232),
            new Entry(26, "TW", "Thin wall", 0.292),
            new Entry(25, "RW", "Regular wall", 0.232),
            new Entry(25, "TW", "Thin wall", 0.292),
            new Entry(24, "RW", "Regular wall", 0.280),
            new Entry(24, "TW", "Thin wall", 0.343),
            new Entry(23, "RW", "Regular wall", 0.317),
            new Entry(23, "TW", "Thin wall", 0.370),
            new Entry(23, "ETW", "Extra thin wall", 0.460),
            new Entry(22, "RW", "Regular wall", 0.390),
            new Entry(22, "TW", "Thin wall", 0.440),
            new Entry(22, "ETW", "Extra thin wall", 0.522),
            new Entry(21, "RW", "Regular wall", 0.490),
            new Entry(21, "TW", "Thin wall", 0.547),
            new Entry(21, "ETW", "Extra thin wall", 0.610),
            new Entry(21, "UTW", "Ultra thin wall", 0.645),
            new Entry(20, "RW", "Regular wall", 0.560),
            new Entry(20, "TW", "Thin wall", 0.635),
            new Entry(20, "ETW", "Extra thin wall", 0.687),
            new Entry(20, "UTW", "Ultra thin wall", 0.713),
            new Entry(19, "RW", "Regular wall", 0.648),
            new Entry(19, "TW", "Thin wall", 0.750),
            new Entry(19, "ETW", "Extra thin wall", 0.850),
            new Entry(19, "UTW", "Ultra thin wall", 0.891),
            new Entry(18, "RW", "Regular wall", 0.790),
            new Entry(18, "TW", "Thin wall", 0.910),
            new Entry(18, "ETW", "Extra thin wall", 1.041),
            new Entry(17, "RW", "Regular wall", 0.950),
            new Entry(17, "TW", "Thin wall", 1.156),
            new Entry(17, "ETW", "Extra thin wall", 1.244),
            new Entry(17, "UTW", "Ultra thin wall", 1.276),
            new Entry(16, "RW", "Regular wall", 1.100),
            new Entry(16, "TW", "Thin wall", 1.283),
            new Entry(16, "ETW", "Extra thin wall", 1.390),
            new Entry(15, "RW", "Regular wall", 1.300),
            new Entry(15, "TW", "Thin wall", 1.460),
            new Entry(15, "ETW", "Extra thin wall", 1.560),
            new Entry(14, "RW", "Regular wall", 1.500),
            new Entry(14, "TW", "Thin wall", 1.600),
            new Entry(14, "ETW", "Extra thin wall", 1.727),
            new Entry(13, "RW", "Regular wall", 1.700),
            new Entry(13, "TW", "Thin wall", 1.956),
            new Entry(12, "RW", "Regular wall", 1.950),
            new Entry(12, "TW", "Thin wall", 2.235),
            new Entry(11, "RW", "Regular wall", 2.200),
            new Entry(11, "TW", "Thin wall", 2.464),
            new Entry(10, "RW", "Regular wall", 2.500),
            new Entry(10, "TW", "Thin wall", 2.819),
        };

        /// <summary>
        /// Static field initializers run in textual order, so this must stay below Entries, or
        /// Entries would still be null here and the Select would throw. The result is ascending, 10
        /// through 34, with one item per gauge.
        /// </summary>
        public static readonly IReadOnlyList<int> Gauges = Entries.Select(e => e.Gauge).Distinct().OrderBy(g => g).ToList();

        public static List<Entry> GetWalls(int gauge)
        {
            // Returns a new list each call, empty for a gauge not in the table. For gauge 28 it
            // holds RW then TW.
            return Entries.Where(e => e.Gauge == gauge).OrderBy(e => Array.IndexOf(WallOrder, e.WallCode)).ToList();
        }

        public static Entry Find(int gauge, string wallCode)
        {
            // Compares the wall code with case-sensitive string equality and returns null when no
            // row matches both keys.
            return Entries.FirstOrDefault(e => e.Gauge == gauge && e.WallCode == wallCode);
        }

        public static IEnumerable<Entry> EntriesWithNeedleID(double needleId)
        {
            // Table diameters have three decimals, so a tolerance of 0.0005 lets a value such as
            // 0.1334 match the 0.133 rows at gauges 30, 29 and 28.
            return Entries.Where(e => Math.Abs(e.IDMin - needleId) < 0.0005);
        }

        public static bool TryFindByNeedleID(double needleId, int? preferredGauge, string preferredWallCode, out int gauge, out string wallCode)
        {
            // Ranks a row 0 when it matches both preferences, 1 when it matches only the gauge,
            // and 2 otherwise, then breaks ties by WallOrder. OrderBy is stable, so rows still
            // tied keep table order. For 0.190 with preferred gauge 27, every match ranks 2, and
            // 29 TW and 28 TW tie on TW ahead of 30 ETW, so 29 TW wins. A null preferredGauge
            // never equals a gauge, so every row ranks 2.
            var matches = EntriesWithNeedleID(needleId)
                .OrderBy(e => e.Gauge == preferredGauge && e.WallCode == preferredWallCode ? 0 : (e.Gauge == preferredGauge ? 1 : 2))
                .ThenBy(e => Array.IndexOf(WallOrder, e.WallCode))
                .FirstOrDefault();
            if (matches != null)
            {
                gauge = matches.Gauge;
                wallCode = matches.WallCode;
                return true;
            }
            // Out parameters must be assigned on every path. Here that means 0 and null when no
            // diameter matched.
            gauge = 0;
            wallCode = null;
            return false;
        }
    }
}
