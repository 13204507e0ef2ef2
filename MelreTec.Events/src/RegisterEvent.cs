/*
 * Marker class with no members; only its type is the message.
 */
namespace MelreTec.Events
{
    public class RegisterEvent
    {
    }
}
