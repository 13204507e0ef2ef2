/*
 * EventArgs subclass whose one flag tells whether the injection rate changed.
 */
using System;

namespace MelreTec.Events
{
    public class InjectionPlotConfigurationEvent : EventArgs
    {
        public bool InjectionRateChanged { get; set; }
    }
}
