/*
 * EventArgs subclass holding reprocessing settings: the limits MaxFailPct, MaxA and MaxB, plus
 * Slope, MSE, WindowFactor and the IsReprocess and IsSmart flags.
 */
using System;

namespace MelreTec.Events
{
    public class ReprocessEvent : EventArgs
    {
        public bool IsReprocess { get; set; }
        public double? DeltaViscOverViscMaxOnSet { get; set; }
        public double MaxFailPct { get; set; }
        public double MaxA { get; set; }
        public double MaxB { get; set; }

        /// <summary>
        /// These nullable values stay null unless set, so absent stays distinct from zero.
        /// </summary>
        public double? MinReprocessRSquaredOverride { get; set; }

        public double? MaxCumMinCumDiffOverride { get; set; }

        public double? DeltaViscOverViscPctOverride { get; set; }

        public double Slope { get; set; }

        public double MSE { get; set; }

        public double WindowFactor { get; set; }

        public bool IsSmart { get; set; }
    }
}
