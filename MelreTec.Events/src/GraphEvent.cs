/*
 * EventArgs subclass bundling the point sets a graph may draw (raw, filtered, failed, reprocessed,
 * failed reprocessed, below volume threshold, moving LR window and onset, pressures) with an
 * IsReprocessed flag, preview tab index, comments, and job, segment and run identifiers. No
 * property has a default, so each sequence is null unless a sender sets it.
 */
using System;
using System.Collections.Generic;
using MelreTec.Model;

namespace MelreTec.Events
{
    public class GraphEvent : EventArgs
    {
        public IEnumerable<GraphPoint> RawData { get; set; }
        public IEnumerable<GraphPoint> FilteredData { get; set; }
        public IEnumerable<GraphPoint> FailedData { get; set; }
        public IEnumerable<GraphPoint> ReprocessedData { get; set; }
        public IEnumerable<GraphPoint> FailedReprocessedData { get; set; }
        public IEnumerable<GraphPoint> BelowVolumeThresholdData { get; set; }
        public IEnumerable<GraphPoint> MovingLRWindowData { get; set; }
        public IEnumerable<GraphPoint> MovingLROnsetPoint { get; set; }
        public IEnumerable<GraphPoint> Pressures { get; set; }
        public bool IsReprocessed { get; set; }

        public int SelectedPreviewTabIndex { get; set; }

        public string Comments { get; set; }

        public string JobID { get; set; }
        public int Segment { get; set; }
        public int RunID { get; set; }
    }
}
