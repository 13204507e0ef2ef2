/*
 * Carries a list of processed measurement rows to load.
 */
using MelreTec.Model;
using System.Collections.Generic;

namespace MelreTec.Events
{
    public class LoadCustomDataEvent
    {
        public List<MeasurementProcessedData> Data { get; set; }
    }
}
