/*
 * EventArgs subclass carrying a single selected summary group.
 */
using System;
using MelreTec.Model;

namespace MelreTec.Events
{
    public class GraphSelectedGroup : EventArgs
    {
        public MeasurementSummaryGroupData SelectedGroup { get; set; }
    }
}
