/*
 * Request carrying a ReprocessModalType field that defaults to None.
 */
using MelreTec.Events;
using System;

namespace MelreTec.Events
{
    public enum ReprocessModalType { None, All, Single }
    public class ReprocessRequestEvent
    {
        public ReprocessModalType reprocessModalType = ReprocessModalType.None;
    }
}
