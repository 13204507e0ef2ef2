/*
 * EventArgs subclass with no members; only its type carries meaning.
 */
using System;

namespace MelreTec.Events
{
    public class InjectionSettingsCommittedEvent : EventArgs
    {
    }
}
