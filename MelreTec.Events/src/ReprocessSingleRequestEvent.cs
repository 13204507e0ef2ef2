/*
 * Marker class whose only member is an empty public constructor.
 */
namespace MelreTec.Events
{
    public class ReprocessSingleRequestEvent
    {
        public ReprocessSingleRequestEvent()
        {
        }
    }
}
