/*
 * Turns measurement summary rows and their group definitions into a list of column-name-to-value
 * dictionaries, then offers a save dialog and writes those dictionaries as CSV or as an Excel
 * workbook. BuildExportRows picks either all rows or the rows referenced by the first group,
 * resolving each reference through an id index from BuildRowIdIndex or a run/shear/viscosity key
 * via ResolveReferencedRow. It then sorts the rows, decides the optional columns from the whole
 * selection, and precomputes per-group membership tests, fit summaries, WRM lookups and
 * concentration appliers before projecting each row. WriteExportFile takes its CSV header from the
 * first dictionary's keys, so every row dictionary is built with the same keys in the same order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Microsoft.Win32;
using OfficeOpenXml;
using OfficeOpenXml.DataValidation;
using OfficeOpenXml.Style;
using MelreTec.Common;
using MelreTec.Model;
using GaldeBex;

namespace MelreTec.Services
{
    public partial class FileReadWriteService
    {
        /// <summary>
        /// Indexes rows by RowId. Rows with a null or empty RowId are skipped, and on a duplicate
        /// id the first row wins because TryAdd leaves the existing entry. A null sequence gives an
        /// empty index.
        /// </summary>
        private static Dictionary<string, MeasurementSummaryData> BuildRowIdIndex(
            IEnumerable<MeasurementSummaryData> rows)
        {
            Dictionary<string, MeasurementSummaryData> dictionary = new Dictionary<string, MeasurementSummaryData>();
            foreach (MeasurementSummaryData row in rows ?? Enumerable.Empty<MeasurementSummaryData>())
            {
                if (!string.IsNullOrEmpty(row.RowId))
                {
                    dictionary.TryAdd(row.RowId, row);
                }
            }
            return dictionary;
        }

        /// <summary>
        /// Finds the summary row a group reference points to, or returns null. Dormant references
        /// never resolve to a row.
        /// </summary>
        private static MeasurementSummaryData ResolveReferencedRow(
            GroupReference reference,
            Dictionary<string, MeasurementSummaryData> byRowId,
            Dictionary<SummaryRowKey, MeasurementSummaryData> byValueKey)
        {
            if (reference.IsDormant)
            {
                return null;
            }

            // Once the index has any entries, a reference that carries a RowId is matched by id
            // only. A miss here returns null and does not fall back to the value key.
            if (!string.IsNullOrEmpty(reference.RowId) && byRowId.Count > 0)
            {
                return byRowId.TryGetValue(reference.RowId, out MeasurementSummaryData byId) ? byId : null;
            }

            // Reached when the reference has no RowId or no row has one, so older references are
            // matched on their run, shear and viscosity values.
            return byValueKey.TryGetValue(SummaryRowKey.RunShearViscosity(reference), out MeasurementSummaryData byKey)
                ? byKey
                : null;
        }

        /// <summary>
        /// Builds a predicate that decides whether a row belongs to a group. A row matches if its
        /// non-empty RowId is in the group's id set. It also matches if its
        /// run/shear/viscosity/segment key equals that of a non-dormant group reference with no
        /// RowId. Both sets are built once here, so each call is just hash lookups. A null group
        /// falls back to an empty id set and no references.
        /// </summary>
        private static Func<MeasurementSummaryData, bool> BuildGroupMembershipTest(MeasurementSummaryGroupData group)
        {
            HashSet<string> rowIds = group?.RowIdSet() ?? new HashSet<string>();

            IEnumerable<GroupReference> legacyReferences = group?.Rows;
            HashSet<SummaryRowKey> legacyKeys = SummaryRowKeyExtensions.ToKeySet(
                (legacyReferences ?? Enumerable.Empty<GroupReference>())
                    .Where(r => !r.IsDormant && string.IsNullOrEmpty(r.RowId)),
                SummaryRowKey.RunShearViscositySegment);

            // The Count check skips computing the segment key when the group has no key-based
            // references.
            return row => (!string.IsNullOrEmpty(row.RowId) && rowIds.Contains(row.RowId))
                          || (legacyKeys.Count > 0 && legacyKeys.Contains(SummaryRowKey.RunShearViscositySegment(row)));
        }

        /// <summary>
        /// Returns null rather than an empty list when nothing is selected, so callers must check
        /// for null. When exportAllData is false, only the first group picks the rows. Every group
        /// still adds membership, flag and fit columns. seriesConcentrations is paired with groups
        /// by position.
        /// </summary>
        public List<Dictionary<string, object>> BuildExportRows(List<MeasurementSummaryData> measurementSummaryData, IReadOnlyList<MeasurementSummaryGroupData> groups, bool isAveragedSegment, bool sortByShearRate, bool sortByChipTemp, bool sortByTempAndShear, bool exportAllData, bool useTempToleranceForSorting, double temperatureTolerance, IReadOnlyList<IReadOnlyDictionary<string, string>> seriesConcentrations = null)
        {
            bool anyReprocessed = false;
            bool includeVialColumn = false;
            bool includeTrue;
            bool includeInjection;
            bool includeIntrinsic;
            bool includeSinglePointIv;
            List<Dictionary<string, object>> result;
            bool includeIonicStrength;
            bool includePh;
            bool includeModelFit;
            List<string> modelFitParameterNames;
            string customParameterHeader;
            List<(MeasurementSummaryGroupData group, Func<MeasurementSummaryData, bool> test)> membership;
            Dictionary<MeasurementSummaryGroupData, ModelFitSummary> modelFits;
            Dictionary<MeasurementSummaryGroupData, ILookup<SummaryRowKey, MeasurementSummaryData>> wrmByShearViscosity;
            Dictionary<MeasurementSummaryGroupData, Func<MeasurementSummaryData, MeasurementSummaryData>> concentrationAppliers;
            // result is never reassigned, so every early exit returns null.
            result = null;
            // A null groups becomes an empty list so the later Any and Select calls work. With no
            // groups and exportAllData false, nothing is selected.
            if (groups == null)
            {
                groups = new List<MeasurementSummaryGroupData>();
            }

            MeasurementSummaryGroupData selected = groups.FirstOrDefault();

            List<MeasurementSummaryData> selectedData = null;
            if (exportAllData)
            {
                selectedData = measurementSummaryData;
            }
            else if (selected != null)
            {
                // Both indexes are built from the full data so the first group's references can be
                // resolved. References that resolve to nothing are dropped, and a row referenced
                // twice appears twice.
                Dictionary<string, MeasurementSummaryData> byRowId = BuildRowIdIndex(measurementSummaryData);
                Dictionary<SummaryRowKey, MeasurementSummaryData> byValueKey =
                    measurementSummaryData.ToFirstByKey(SummaryRowKey.RunShearViscosity);
                selectedData = selected.Rows
                    .Select(r => ResolveReferencedRow(r, byRowId, byValueKey))
                    .Where(m => m != null)
                    .ToList();
            }

            if (selectedData == null || selectedData.Count == 0)
            {
                return result;
            }

            // RunID order is the base order. LINQ OrderBy is stable, so rows with equal sort keys
            // below keep their RunID order. Temperature plus shear takes precedence over shear
            // alone, which takes precedence over chip temperature.
            List<MeasurementSummaryData> sortedData = selectedData.OrderBy(m => m.RunID).ToList();
            if (sortByTempAndShear)
            {
                // Without tolerance, temperatures are compared after rounding to two decimals:
                // 25.004 and 24.996 both become 25.00 and sort together, while 25.006 becomes
                // 25.01. With tolerance, only rows inside each tolerance group are reordered by
                // shear rate.
                sortedData = useTempToleranceForSorting
                    ? sortedData.GroupByWithTempTolerance(m => m.SensorTemperature_C, temperatureTolerance)
                        .SelectMany(g => g.OrderBy(m => m.ShearRate_1_S))
                        .ToList()
                    : sortedData.OrderBy(m => Math.Round(m.SensorTemperature_C, 2)).ThenBy(m => m.ShearRate_1_S)
                        .ToList();
            }
            else if (sortByShearRate)
            {
                sortedData = sortedData.OrderBy(m => m.ShearRate_1_S).ToList();
            }
            else if (sortByChipTemp)
            {
                // The tolerance branch flattens the tolerance groups without reordering rows
                // within them.
                sortedData = useTempToleranceForSorting
                    ? sortedData.GroupByWithTempTolerance(m => m.SensorTemperature_C, temperatureTolerance)
                        .SelectMany(g => g)
                        .ToList()
                    : sortedData.OrderBy(m => Math.Round(m.SensorTemperature_C, 2)).ToList();
            }

            // Column flags are computed once for the whole selection so every row dictionary gets
            // the same keys. anyReprocessed reads selectedData and the rest read sortedData, which
            // hold the same rows.
            anyReprocessed = selectedData.Any(d => d.IsReprocessed);
            // The vial column appears only when some row has a vial name that is neither blank nor
            // "0".
            includeVialColumn = sortedData.Any(m => !string.IsNullOrWhiteSpace(m.VialName) && !m.VialName.Trim().Equals("0", StringComparison.OrdinalIgnoreCase));
            // These flags look at every group, not only the groups a given row is in. The matching
            // columns exist for all rows and hold false for rows outside such groups.
            includeTrue = groups.Any(g => g.IsSolomonIV);
            includeInjection = groups.Any(g => g.IsInjected);
            includeIntrinsic = groups.Any(g => g.IsIntrinsicSeries);
            includeSinglePointIv = groups.Any(g => g.IsIntrinsicSeries && g.IsSolomonIV);
            includeIonicStrength = sortedData.Any(m => m.Param2.HasValue);
            includePh = sortedData.Any(m => m.Param3.HasValue);
            MeasurementSummaryData paramRow = sortedData.FirstOrDefault(m => m.Param4.HasValue);
            string paramName = paramRow?.Param4Name;
            string paramUnits = paramRow?.Param4Units;
            // The header comes from the first row that has Param4, and every row shares it. A name
            // of " Load " with units "N" gives "Custom Parameter: Load (N)". No name and no units
            // gives "Custom Parameter".
            customParameterHeader = paramRow == null
                ? null
                : (string.IsNullOrWhiteSpace(paramName)
                    ? "Custom Parameter"
                    : "Custom Parameter: " + paramName.Trim())
                  + (string.IsNullOrWhiteSpace(paramUnits) ? "" : " (" + paramUnits.Trim() + ")");
            // One membership column per group, keyed by GroupName. Group names must be unique
            // and must not equal any other column header, since Dictionary.Add throws on a
            // duplicate key. The same applies to model-fit parameter names.
            membership = groups.Select(g => (group: g, test: BuildGroupMembershipTest(g))).ToList();
            // Groups whose summary is null get no entry, so the fit columns below treat them as
            // unfitted.
            modelFits = new Dictionary<MeasurementSummaryGroupData, ModelFitSummary>();
            foreach (MeasurementSummaryGroupData group in groups)
            {
                ModelFitSummary summary = SummarizeModelFit(group.ModelFittingData);
                if (summary != null)
                {
                    modelFits.TryAdd(group, summary);
                }
            }

            includeModelFit = modelFits.Count > 0;
            // The parameter columns are the union of names across all fitted groups. A row outside
            // every fitted group gets null in each of them.
            modelFitParameterNames = modelFits.Values
                .SelectMany(f => f.Parameters.Select(p => p.Name)).Distinct().ToList();
            wrmByShearViscosity = new Dictionary<MeasurementSummaryGroupData, ILookup<SummaryRowKey, MeasurementSummaryData>>();
            concentrationAppliers = new Dictionary<MeasurementSummaryGroupData, Func<MeasurementSummaryData, MeasurementSummaryData>>();
            // An index loop is used because seriesConcentrations lines up with groups by position.
            // A missing or null entry means that group has no concentration override.
            for (int index = 0; index < groups.Count; index++)
            {
                MeasurementSummaryGroupData group = groups[index];
                if (group.IsSolomonIV)
                {
                    // A null WRMData becomes an empty lookup, so later lookups for that group
                    // simply miss.
                    wrmByShearViscosity.TryAdd(group, (group.WRMData ?? new List<MeasurementSummaryData>()).ToLookup(SummaryRowKey.ShearViscosity));
                }

                IReadOnlyDictionary<string, string> seriesOverride = seriesConcentrations?.ElementAtOrDefault(index);
                if (seriesOverride != null && group.IsIntrinsicSeries)
                {
                    // Only intrinsic-viscosity series groups use their override entry; other
                    // groups ignore it.
                    concentrationAppliers.TryAdd(group, SeriesConcentrationApplier(group, seriesOverride));
                }
            }

            // Membership is tested per row, so a row can belong to several groups. Most derived
            // columns below take the first matching group in groups order.
            List<Dictionary<string, object>> list = sortedData.Select(ds =>
            {
                Dictionary<string, object> dictionary = new Dictionary<string, object>
                {
                    { "Sample", ds.SampleName },
                    { "Run ID", ds.RunID },
                    { "Job", ds.ID },
                    {
                        "Reprocessed JobID",
                        string.IsNullOrWhiteSpace(ds.ReprocessJobID) ? string.Empty : ds.ReprocessJobID.Trim()
                    }
                };
                if (includeVialColumn)
                {
                    dictionary.Add("Vial", ds.VialName);
                }

                foreach ((MeasurementSummaryGroupData group, Func<MeasurementSummaryData, bool> test) entry in membership)
                {
                    // One boolean column per group, true when the row passes that group's test.
                    dictionary.Add(entry.group.GroupName, entry.test(ds));
                }

                if (includeTrue)
                {
                    // Each of these summary columns is true when any group of that kind contains
                    // the row.
                    dictionary.Add("Analyze True Single Point Measurements",
                        membership.Any(p => p.group.IsSolomonIV && p.test(ds)));
                }

                if (includeInjection)
                {
                    dictionary.Add("Analyze Injection Measurements",
                        membership.Any(p => p.group.IsInjected && p.test(ds)));
                }

                if (includeIntrinsic)
                {
                    dictionary.Add("Analyze Intrinsic Viscosity",
                        membership.Any(p => p.group.IsIntrinsicSeries && p.test(ds)));
                    // Uses the stored IntrinsicViscosity_dL_g when present. Otherwise it divides
                    // specific viscosity by concentration and rounds to three places, e.g. 0.45 /
                    // 3.0 gives 0.15.
                    dictionary.Add("Intrinsic Viscosity (dL/g)", ds.IntrinsicViscosity_dL_g ?? Math.Round(ds.SpecificViscosity_ulpha_V_1 / ds.Concentration_mg_mL, 3));
                }

                if (includeSinglePointIv)
                {
                    // Uses the method of the first group that is both an intrinsic series and
                    // SolomonIV and holds the row. When no such group holds it, the Billmeyer
                    // label is written.
                    dictionary.Add("Single Point Technique", SinglePointMethodNaming.ExportLabel(
                        membership.Where(p => p.group.IsIntrinsicSeries && p.group.IsSolomonIV && p.test(ds)).Select(p => p.group.SinglePointMethod)
                            .DefaultIfEmpty(SinglePointIVMethod.Billmeyer).First()));
                }

                dictionary.Add("Sensor Temp (°C)", ds.SensorTemperature_C);
                dictionary.Add("Shear Rate (1/s)", ds.ShearRate_1_S);
                dictionary.Add("Low Tau (Pa)", ds.Tau_LE0_Pa);
                dictionary.Add("High Tau (Pa)", ds.Tau_HE0_Pa);
                dictionary.Add("Corrected Low Tau (Pa)", ds.TauCorrected_LE0_Pa);
                dictionary.Add("Consensus Tau (Pa)", ds.Tau_0_Pa);
                dictionary.Add("Low Shear Viscosity (Pa·s)", ds.ViscosityAtLE0_Pas);
                dictionary.Add("High Shear Viscosity (Pa·s)", ds.ViscosityAtHE0_Pas);
                dictionary.Add("Corrected Low Shear Viscosity (Pa·s)", ds.ViscosityAtCorrectedLE0_Pas);
                dictionary.Add("Consensus Viscosity (Pa·s)", ds.Viscosity_Pas);
                dictionary.Add("T Bulk (°C)", ds.TBulk_C);
                dictionary.Add("Concentration (mg/mL)", ds.Concentration_mg_mL);
                if (includeModelFit)
                {
                    // applyFit is true when any fitted group holds the row. For a value tuple the
                    // positional pattern always matches, so applyFit is what rules out the default
                    // (null, null) entry. Values come from the first fitted group holding the row,
                    // and a parameter that group lacks gives null.
                    bool applyFit = membership.Any(entry =>
                        modelFits.TryGetValue(entry.group, out ModelFitSummary fitSummary)
                        && entry.test(ds));
                    foreach (string parameterName in modelFitParameterNames)
                    {
                        double? value = null;
                        if (applyFit && membership.FirstOrDefault(entry =>
                                entry.test(ds) && modelFits.ContainsKey(entry.group)) is (var owner, _))
                        {
                            ModelFitParameter parameter =
                                modelFits[owner].Parameters.FirstOrDefault(p => p.Name == parameterName);
                            value = parameter?.EffectiveValue;
                        }
                        dictionary.Add(parameterName, value);
                    }
                }
                // Takes KraemerRh from the first intrinsic-series group holding the row. Rows in
                // no such group get InflectionPointCalculator.NominalU. The Deb/Chatterjee column
                // below follows the same rule with DebChatterjeeRh.
                dictionary.Add("Intrinsic (dL/g)",
                    membership.Where(p => p.group.IsIntrinsicSeries && p.test(ds)).Select(p => p.group.IntrinsicViscosityResults)
                        .Select(a => a.KraemerRh)
                        .DefaultIfEmpty(InflectionPointCalculator.NominalU)
                        .First());
                dictionary.Add("Deb/Chatterjee [η]", membership.Where(p => p.group.IsIntrinsicSeries && p.test(ds))
                    .Select(p => p.group.IntrinsicViscosityResults.DebChatterjeeRh)
                    .DefaultIfEmpty(InflectionPointCalculator.NominalU)
                    .First());
                // These flags check any fitted group holding the row, but the values below come
                // only from intrinsic-series groups. A flag can therefore be true while the column
                // still ends up null.
                bool hasApprox = membership.Any(entry =>
                    modelFits.TryGetValue(entry.group, out ModelFitSummary fitSummary) && fitSummary.ApproxRh.HasValue && entry.test(ds));
                bool usesDafT = membership.Any(entry =>
                    modelFits.TryGetValue(entry.group, out ModelFitSummary fitSummary) && fitSummary.UsesDafT && entry.test(ds));
                // Takes the first intrinsic-viscosity member group whose fit has ApproxRh, or null
                // when none of those groups has one.
                dictionary.Add("Change-in-State Approximated [η]", hasApprox ? membership.Where(entry => entry.group.IsIntrinsicSeries && entry.test(ds))
                                                                                           .Select(entry => modelFits.TryGetValue(entry.group, out ModelFitSummary fitSummary) ? fitSummary.ApproxRh : null)
                                                                                           .FirstOrDefault(value => value.HasValue) : (double?)null);
                // The casts to double? let a non-nullable fit field share a nullable sequence, so
                // groups without a fit add null and are passed over by FirstOrDefault.
                dictionary.Add("Change-in-State Approximated Intrinsic [η∞]", usesDafT ? membership.Where(entry => entry.group.IsIntrinsicSeries && entry.test(ds))
                                                                                                  .Select(entry => modelFits.TryGetValue(entry.group, out ModelFitSummary fitSummary) ? (double?)fitSummary.IntrinsicConstant : null)
                                                                                                  .FirstOrDefault(value => value.HasValue) : (double?)null);
                dictionary.Add("Change-in-State Approximated Fitting Parameter [m]", usesDafT ? membership.Where(entry => entry.group.IsIntrinsicSeries && entry.test(ds))
                                                                                                 .Select(entry => modelFits.TryGetValue(entry.group, out ModelFitSummary fitSummary) ? (double?)fitSummary.Parameter3 : null)
                                                                                                 .FirstOrDefault(value => value.HasValue) : (double?)null);
                // Writes these two columns as "Yes"/"No" text rather than booleans.
                dictionary.Add("Was Measurement Reprocessed?", ds.IsReprocessed ? "Yes" : "No");
                dictionary.Add("Measurement Skipped?", ds.IsSkipped ? "Yes" : "No");
                dictionary.Add("Viscosity Method Used", ds.MeasurementMethod);
                dictionary.Add("Proportional Control Parameter", ds.PCParameter);
                dictionary.Add("Velocity Correction Factor", ds.VelocityCorrectionFactor);
                dictionary.Add("MIV", ds.MIV);
                dictionary.Add("Speed Ratio", ds.SpeedRatio);
                // Uses the first intrinsic-series group holding the row, or null when there is
                // none. With null, the stored volume fraction is returned.
                dictionary.Add("Effective Volume Fraction (φ)",
                    analysisServiceVolumeFraction(ds, membership.Where(p => p.group.IsIntrinsicSeries && p.test(ds)).Select(p => p.group)
                        .FirstOrDefault()));
                // These parameter columns appear for every row once any row has a value, and hold
                // null where a row has none.
                if (includeIonicStrength) dictionary.Add("Ionic Strength", ds.Param2);
                if (includePh) dictionary.Add("pH", ds.Param3);
                if (customParameterHeader != null)
                {
                    dictionary.Add(customParameterHeader, ds.Param4);
                }

                if (anyReprocessed)
                {
                    // Scales the stored fraction to a percentage, so 0.85 is written as 85.
                    dictionary.Add("Reprocessed (%)", ds.ProcessedPercent * 100.0);
                }

                // Both averaged columns are always added and stay null when the segment is not
                // averaged or no WRM row matches. This keeps the column set the same for every
                // row.
                double? avgShear = null;
                double? avgShearStdev = null;
                if (isAveragedSegment)
                {
                    // A lookup exists only when the row is in an intrinsic-viscosity group and the
                    // first such group is also true single point. Among WRM rows with the same
                    // shear and viscosity, the one with the highest specific viscosity is used.
                    MeasurementSummaryData avg = membership.Where(p => p.group.IsIntrinsicSeries && p.test(ds)).Select(p => p.group).FirstOrDefault() is { } ivGroup && wrmByShearViscosity.TryGetValue(ivGroup, out ILookup<SummaryRowKey, MeasurementSummaryData> lookup)
                                                 && lookup.Contains(SummaryRowKey.ShearViscosity(ds))
                        ? lookup[SummaryRowKey.ShearViscosity(ds)]
                              .OrderByDescending(w => w.SpecificViscosity_ulpha_V_1)
                              .FirstOrDefault()
                        : null;
                    if (avg != null)
                    {
                        // Runs only when avg was found, which requires a non-null first
                        // intrinsic-series group, so the key given to TryGetValue is not null. It
                        // is the same group used for the WRM lookup.
                        if (concentrationAppliers.TryGetValue(membership.Where(p => p.group.IsIntrinsicSeries && p.test(ds)).Select(p => p.group).FirstOrDefault(), out Func<MeasurementSummaryData, MeasurementSummaryData> applier))
                        {
                            // The applier can return a clone that carries the series override,
                            // leaving the WRM row itself unchanged.
                            avg = applier(avg);
                        }

                        avgShear = avg.ShearRate_1_S;
                        avgShearStdev = avg.ShearRateStandardDeviation;
                    }
                }

                dictionary.Add("Avg Shear Rate (1/s)", avgShear);
                dictionary.Add("StDev of Avg Shear Rate (1/s)", avgShearStdev);
                return dictionary;
            }).ToList();
            if (list.Count == 0)
            {
                return result;
            }

            return list;
        }

        /// <summary>
        /// The effective volume fraction of a row: the stored value outside an intrinsic-viscosity
        /// series, otherwise worked out from the series' [η] and molecular weight the way
        /// SeriesConcentrationApplier does.
        /// </summary>
        private static double analysisServiceVolumeFraction(MeasurementSummaryData row, MeasurementSummaryGroupData group)
        {
            if (group == null)
            {
                return row.EffectiveVolumeFraction;
            }

            IntrinsicViscosityResults results = group.IntrinsicViscosityResults;
            // For SolomonIV groups the base [η] follows the single point method: BillmeyerRh,
            // SolomonRh for SolomonCiuta, and DebChatterjeeRh for any other method. All other
            // groups use KraemerRh.
            double baseRh = (double)(group.IsSolomonIV ? group.SinglePointMethod == SinglePointIVMethod.Billmeyer ? results.BillmeyerRh
                         : group.SinglePointMethod == SinglePointIVMethod.SolomonCiuta ? results.SolomonRh : results.DebChatterjeeRh : results.KraemerRh);
            // A missing molecular weight is passed as -1d. A new AnalysisService is created on
            // each call.
            return new AnalysisService().CalculateEffectiveVolumeFraction(row.Concentration_mg_mL, baseRh, results.MolecularWeight ?? -1d);
        }

        /// <summary>
        /// Returns a function that applies a series concentration override to a row. The base [η],
        /// molecular weight and service are fixed when the function is created and shared by every
        /// call. The base [η] is chosen the same way as in analysisServiceVolumeFraction.
        /// </summary>
        private static Func<MeasurementSummaryData, MeasurementSummaryData> SeriesConcentrationApplier(
            MeasurementSummaryGroupData group,
            IReadOnlyDictionary<string, string> seriesConcentrations)
        {
            IntrinsicViscosityResults results = group.IntrinsicViscosityResults;
            double baseRh = (double)(group.IsSolomonIV ? group.SinglePointMethod == SinglePointIVMethod.Billmeyer ? results.BillmeyerRh
                         : group.SinglePointMethod == SinglePointIVMethod.SolomonCiuta ? results.SolomonRh : results.DebChatterjeeRh : results.KraemerRh);
            double molecularWeight = results.MolecularWeight ?? -1d;
            AnalysisService analysisService = new AnalysisService();
            return row =>
            {
                // Rows whose job ID contains "(Ref)", or that have no entry, are returned as the
                // same instance. Keys must match this format exactly: sample "A1", run 3, job "J7"
                // gives "A1 - Run 3 - Job J7".
                if (row.ID.Contains("(Ref)")
                    || !seriesConcentrations.TryGetValue($"{row.SampleName} - Run {row.RunID} - Job {row.ID}", out string concentration))
                {
                    return row;
                }

                // Works on a clone so the caller's row is not modified. An unparsable
                // concentration string sets Param1 to null. EffectiveVolumeFraction is then
                // recomputed from the clone's Concentration_mg_mL.
                MeasurementSummaryData clone = row.Clone();
                clone.Param1 = double.TryParse(concentration, out double concentrationValue) ? concentrationValue : null;
                clone.EffectiveVolumeFraction = analysisService.CalculateEffectiveVolumeFraction(clone.Concentration_mg_mL, baseRh, molecularWeight);
                return clone;
            };
        }

        /// <summary>
        /// Tries to show the export-file save dialog for CSV or Excel format.
        /// </summary>
        /// <param name="isExcel">True for Excel (.xlsx), false for CSV (.csv).</param>
        /// <returns>True if the user confirmed a path; false if cancelled.</returns>
        public bool ShowExportSaveDialog(bool isExcel, ExportScope scope, out string filePath)
        {
            string reportsFolder = ReportPaths.GetOrCreateDefaultReportsFolder();
            string scopeLabel;
            // Any scope other than AllSeries or AllData is labelled "Series Data".
            switch (scope)
            {
                case ExportScope.AllSeries:
                    scopeLabel = "All Series";
                    break;
                case ExportScope.AllData:
                    scopeLabel = "All Data";
                    break;
                default:
                    scopeLabel = "Series Data";
                    break;
            }

            // Removes spaces for the file name, so "All Series" gives a name such as
            // Excel_Export_AllSeries_ followed by the local timestamp. The timestamp uses
            // underscores, so it contains no slashes or colons.
            string scopeToken = scopeLabel.Replace(" ", string.Empty);
            string fileName = isExcel
                ? "Excel_Export_" + scopeToken + "_" + DateTime.Now.ToString("MM_dd_yyyy_HH_mm_ss") + ".xlsx"
                : "CSV_Export_" + scopeToken + "_" + DateTime.Now.ToString("MM_dd_yyyy_HH_mm_ss") + ".csv";
            // Sets filePath before the dialog opens, so the out parameter holds the suggested path
            // even when the user cancels.
            filePath = Path.Combine(reportsFolder, fileName);
            SaveFileDialog saveFileDialog = new SaveFileDialog();
            saveFileDialog.Filter = isExcel ? "Excel Files (*.xlsx)|*.xlsx" : "CSV Files (*.csv)|*.csv";
            saveFileDialog.Title = isExcel ? "Save " + scopeLabel + " as Excel" : "Save " + scopeLabel + " as CSV";
            saveFileDialog.FileName = fileName;
            saveFileDialog.InitialDirectory = reportsFolder;
            // ShowDialog returns bool?, and a null result counts as a cancel.
            if (saveFileDialog.ShowDialog().GetValueOrDefault())
            {
                filePath = saveFileDialog.FileName;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Writes the export file to path. Excel: sheet "Sheet 1", plus a chart data sheet when a chart
        /// with series is given. CSV: UTF-8, header plus rows.
        /// </summary>
        public void WriteExportFile(string filePath, List<Dictionary<string, object>> formattedDataToExport, bool isExcel, ReportChartData chart = null)
        {
            if (!isExcel)
            {
                using StreamWriter streamWriter = new StreamWriter(filePath, false, new UTF8Encoding(encoderShouldEmitUTF8Identifier: true));
                // The header comes from the first row's keys, so the list must not be empty. Every
                // row must have the same keys in the same order for values to line up under their
                // headers.
                string line = CsvFormatting.JoinRow(formattedDataToExport[0].Keys);
                streamWriter.WriteLine(line);
                foreach (Dictionary<string, object> item in formattedDataToExport)
                {
                    // Nulls become empty fields. Numbers are written with ToString, so they follow
                    // the current culture's format.
                    string row = CsvFormatting.JoinRow(item.Values.Select(v => v?.ToString() ?? ""));
                    streamWriter.WriteLine(row);
                }
                return;
            }

            using ExcelPackage excelPackage = new ExcelPackage();
            ExcelWorksheet dataSheet = excelPackage.Workbook.Worksheets.Add("Sheet 1");
            // The last data row from WriteExportTable is passed on so the chart can refer to the
            // table on the data sheet.
            int lastDataRow = WriteExportTable(dataSheet, formattedDataToExport);
            // The chart data sheet is added only when a chart with at least one series is given.
            if (chart != null && chart.Series.Count > 0)
            {
                ExcelWorksheet chartSheet = excelPackage.Workbook.Worksheets.Add(ChartDataSheetName);
                int topRow = 1;
                AddSeriesChart(chartSheet, ref topRow, dataSheet, lastDataRow, chart);
            }

            excelPackage.SaveAs(new FileInfo(filePath));
        }
    }
}
