/*
 * Adds no members to ReprocessEvent; only its type separates it from the base.
 */
namespace MelreTec.Events
{
    public class ReprocessSingleRowEvent : ReprocessEvent
    {
    }
}
