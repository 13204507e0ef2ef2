/*
 * Collects report content in several lists: chart rows for plotting, string tuples from
 * intrinsic-viscosity analysis, injectability entries and per-group intrinsic viscosity results.
 * Chart rows are deduplicated through a HashSet kept alongside the list, which the ChartSeriesData
 * setter rebuilds and AddToChartSeries extends. CreateIntrinsicResults turns per-concentration
 * data into formatted string rows and ends each series with a zero-concentration row.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MelreTec.Common;

namespace MelreTec.Model
{
    //Container for information used to populate a report
    public class ReportSeriesData
    {
        private List<MeasurementSummaryData> _chartSeriesData;

        /// <summary>
        /// Mirror of _chartSeriesData used for constant-time duplicate checks; membership follows
        /// MeasurementSummaryData's own equality.
        /// </summary>
        private HashSet<MeasurementSummaryData> _chartSeriesSet;

        public ReportSeriesData()
        {
            ChartSeriesData = new List<MeasurementSummaryData>();
            IntrinsicResults = new List<(string, string, string, string, string, string, string, string)>();
            InjectabilityResults = new List<(string, InjectionSettings)>();
            IntrinsicViscosityResults = new List<IntrinsicViscosityResults>();
        }

        public List<MeasurementSummaryData> ChartSeriesData
        {
            get => _chartSeriesData;
            set
            {
                _chartSeriesData = value;
                // Rebuilding the set from the new list keeps the two in step. Duplicates already
                // present in an assigned list stay in the list but take a single set entry.
                _chartSeriesSet = value == null
                    ? null
                    : new HashSet<MeasurementSummaryData>(value);
            }
        }

        public List<(string, string, string, string, string, string, string, string)> IntrinsicResults { get; set; }

        public List<(string, InjectionSettings)> InjectabilityResults { get; set; }

        public List<IntrinsicViscosityResults> IntrinsicViscosityResults { get; set; }

        /// <summary>
        /// Appends only rows the set has not seen, keeping input order, so a row repeated within
        /// data is added once. Rows added straight to the list returned by ChartSeriesData are not
        /// in the set and are not recognized here. Throws if ChartSeriesData was set to null.
        /// </summary>
        public void AddToChartSeries(List<MeasurementSummaryData> data)
        {
            foreach (var row in data)
                if (_chartSeriesSet.Add(row))
                    _chartSeriesData.Add(row);
        }

        /// <summary>
        /// Stores the group's result object as is; its rows are not added to the chart series.
        /// </summary>
        public void CreateIntrinsicViscosityResults(MeasurementSummaryGroupData group)
        {
            IntrinsicViscosityResults.Add(group.IntrinsicViscosityResults);
            // don't use AddToChartSeries here
        }

        /// <summary>
        /// Divides InverseConcentration_mL_mg by 1000, so 2500 becomes 2.5 before formatting. NaN
        /// or infinite results print as N/A.
        /// </summary>
        private static string ReportPerMg(MeasurementSummaryData row)
        {
            var value = row.InverseConcentration_mL_mg / 1000;
            return double.IsFinite(value) ? ((decimal)value).FormatAs10Power() : "N/A";
        }

        public void CreateIntrinsicResults(string seriesName,
            List<MeasurementSummaryData> hugginsData,
            List<MeasurementSummaryData> kraemerData,
            List<MeasurementSummaryData> martinData,
            double mediaViscosity,
            List<MeasurementSummaryData> sumData)
        {
            // Rows are paired by index. kraemerData must have at least hugginsData.Count entries,
            // while martinData may be null or shorter, with missing entries shown as N/A.
            for (var i = 0; i < hugginsData.Count; i++)
            {
                // Concentrations are matched against sumData within 1e-4 mg/mL, so 10.00005 counts
                // as 10. Only the first RunID group found supplies the averaged viscosity, volume
                // fraction and RSD; with no match those columns read N/A, 0 and N/A.
                var conc = hugginsData[i].Concentration_mg_mL;

                var martinValues = martinData != null && i < martinData.Count
                    ? ReportPerMg(martinData[i])
                    : "N/A";

                // Find STD items for this concentration
                var item = sumData
                    .Where(s => Math.Abs(s.Concentration_mg_mL - conc) < 1e-4)
                    .GroupBy(s => s.RunID)
                    .Select(g => new
                    {
                        Viscosity = g.Average(x => x.Viscosity_mPa_S),
                        EVF = g.Average(x => x.EffectiveVolumeFraction),
                        RSD = g.Average(x => x.RSDIV),
                    })
                    .FirstOrDefault();

                // add to results
                IntrinsicResults.Add((
                    seriesName,
                    ReportPerMg(hugginsData[i]), // Viscosity_X_mL_Conc
                    ReportPerMg(kraemerData[i]), // InverseViscosity_X_mL_mg
                    martinValues, // InverseViscosity_Martin_X_mL_mg
                    conc.ToString(), // Concentration_X_mg_mL
                    item?.Viscosity.RoundToSignificantDigits(4).ToString() ?? "N/A", // Viscosity_X_mPa_S
                    item?.EVF.RoundToSignificantDigits(4).ToString() ?? "0", // EffectiveVolumeFraction_mg_mL
                    item?.RSD.ToString("F3") ?? "N/A")); // RSD_percent
            }

            // Create dummy 0-concentration row
            // First, find an existing row to get all STD items
            var firstItem = sumData
                .Where(s => Math.Abs(s.Concentration_mg_mL) < 1e-4)
                .GroupBy(s => s.RunID)
                .Select(g => new
                {
                    RSD = g.Average(x => x.RSDIV)
                })
                .FirstOrDefault();

            // RSD comes from sumData rows whose concentration is near zero, using the first RunID
            // group only; without such rows it shows a dash.
            var rsd = firstItem?.RSD.ToString("F3") ?? "-";
            var vis = MeasurementSummaryData.ToSignificantDigits(mediaViscosity, 4);

            // Closing zero-concentration row for the series. The viscosity column holds the medium
            // viscosity to four significant digits, and the other analysis columns are dashes.
            IntrinsicResults.Add((seriesName, "-", "-", "-", "0", vis, "-", rsd));
        }

        public void CreateInjectabilityResults(string seriesName, List<MeasurementSummaryData> summaryData,
            InjectionSettings injectionSettings)
        {
            // Unlike CreateIntrinsicViscosityResults, this also merges the summary rows into the
            // chart series, skipping rows already present.
            InjectabilityResults.Add((seriesName, injectionSettings));
            AddToChartSeries(summaryData);
        }
    }
}
