using System.Collections.Generic;
using MelreTec.Model;

namespace MelreTec.Event
{
    /// <summary>
    /// Declared in MelreTec.Event, singular, not MelreTec.Events, so users need that namespace
    /// imported.
    /// </summary>
    public class AnalysisParameterEvent
    {
        public List<AnalysisParameters> AnalysisParameters { get; set; }
        public bool SkipPlot { get; set; }
    }
}
