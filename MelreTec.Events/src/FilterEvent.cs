/*
 * EventArgs subclass holding filter limits (MinimumRSquared, MaximumDeviation, RSD,
 * PressureThreshold) and an IsClearFilter flag; nothing here validates the values.
 */
using System;

namespace MelreTec.Events
{
    public class FilterEvent : EventArgs
    {
        public double MinimumRSquared { get; set; }
        public double MaximumDeviation { get; set; }
        public double RSD { get; set; }

        public double PressureThreshold { get; set; }

        public bool IsClearFilter { get; set; }
    }
}
