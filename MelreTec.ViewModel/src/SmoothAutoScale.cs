/*
 * Declares a result record for an automatic axis-scaling calculation.
 */
using ColorFont;
using MelreTec.Events;

namespace MelreTec.ViewModel
{
    public readonly record struct AutoScaleResult(
        bool   HasData,
        double Min,
        double Max,
        bool   UsedRobustClipping
    );
}
