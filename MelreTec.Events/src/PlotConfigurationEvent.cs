/*
 * EventArgs subclass carrying summary rows, an observable collection of summary groups, tick marks
 * as a string, and the PlotAllCharts and PlotSelectedGroup flags; nothing here stops both flags
 * being true together.
 */
using System.Collections.Generic;
using MelreTec.Common;
using MelreTec.Model;
using System.Collections.ObjectModel;
using System;

namespace MelreTec.Events
{
    public class PlotConfigurationEvent : EventArgs
    {
        public List<MeasurementSummaryData> MeasurementSummaryData { get; set; }
        public ObservableCollection<MeasurementSummaryGroupData> MeasurementSummaryGroupData { get; set; }
        public string TickMarks { get; set; }
        public bool PlotAllCharts { get; set; }
        public bool PlotSelectedGroup { get; set; }
    }
}
