/*
 * Container pairing a list of measurement summary rows with a list of series groups.
 */
using System.Collections.Generic;

namespace MelreTec.Model
{
    public class MeasurementWorkflowData
    {
        public List<MeasurementSummaryData> MeasurementSummaryData { get; set; }
        public List<MeasurementSummaryGroupData> MeasurementSummaryGroupData { get; set; }
    }
}
