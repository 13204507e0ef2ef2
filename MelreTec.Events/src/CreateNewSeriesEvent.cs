/*
 * Describes a series to create: its name, parent summary group, WRM flag and analysis type, along
 * with the highlighted processed rows, highlighted summary rows and group references it starts
 * from.
 */
using MelreTec.Model;
using MelreTec.Common;
using System.Collections.Generic;

namespace MelreTec.Events
{
    public class CreateNewSeriesEvent
    {
        /// <summary>
        /// Starts all three lists empty so callers can add to or enumerate them without a null
        /// check.
        /// </summary>
        public CreateNewSeriesEvent()
        {
            CurrentlyHighlightedRows = new List<MeasurementProcessedData>();
            CurrentlyHighlightedSummaryRows = new List<MeasurementSummaryData>();
            Rows = new List<GroupReference>();
        }
        public string SeriesName { get; set; }
        public MeasurementSummaryGroupData Parent { get; set; }
        public bool IsWRMSeries { get; set; }
        public AnalysisType AnalysisType { get; set; }
        public List<MeasurementProcessedData> CurrentlyHighlightedRows { get; set; }
        public List<MeasurementSummaryData> CurrentlyHighlightedSummaryRows { get; set; }
        public List<GroupReference> Rows { get; set; }
    }
}
