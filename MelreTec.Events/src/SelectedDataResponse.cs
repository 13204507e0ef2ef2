/*
 * EventArgs subclass carrying a list of processed measurement rows.
 */
using System;
using System.Collections.Generic;
using MelreTec.Model;

namespace MelreTec.Events
{
    public class SelectedDataResponse : EventArgs
    {
        public List<MeasurementProcessedData> Data { get; set; }
    }
}
