/*
 * EventArgs subclass carrying the average type to apply to filtered data.
 */
using System;
using MelreTec.Common;

namespace MelreTec.Events
{
    public class RequestFilteredDataEvent : EventArgs
    {
        public AverageType AvgType { get; set; }
    }
}
