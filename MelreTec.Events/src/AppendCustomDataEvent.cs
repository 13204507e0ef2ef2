/*
 * Carries a list of processed measurement rows to append.
 */
using MelreTec.Model;
using System.Collections.Generic;

namespace MelreTec.Events
{
    public class AppendCustomDataEvent
    {
        public List<MeasurementProcessedData> Data { get; set; }
    }
}
