/*
 * EventArgs subclass carrying processed rows, an average type, and PreparedSummaryData, which
 * stays null unless a sender sets it.
 */
using System;
using System.Collections.Generic;
using MelreTec.Common;
using MelreTec.Model;

namespace MelreTec.Events
{
    public class SummaryEvent : EventArgs
    {
        public List<MeasurementProcessedData> Data { get; set; }
        public AverageType AvgType { get; set; }

        public List<MeasurementSummaryData> PreparedSummaryData { get; set; }
    }
}
