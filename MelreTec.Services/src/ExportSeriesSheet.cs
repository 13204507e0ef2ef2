/*
 * A mutable holder for one exported series: its name, sheet tag, row dictionaries and chart data.
 */
using System.Collections.Generic;
using GaldeBex;

namespace MelreTec.Services
{
    public class ExportSeriesSheet
    {
        public string SeriesName { get; set; }
        public string SheetTag { get; set; }
        public List<Dictionary<string, object>> Rows { get; set; }

        public ReportChartData Chart { get; set; }
    }
}
