/*
 * Marker class with no members; its type alone is the message.
 */
namespace MelreTec.Events
{
    public class ExitEvent
    {
    }
}
