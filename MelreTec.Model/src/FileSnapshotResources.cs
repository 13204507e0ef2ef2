/*
 * Returns a frozen Freezable: null or already frozen input comes back as is, otherwise a frozen
 * copy of its current value, leaving the source unfrozen.
 */
using System.Windows;

namespace MelreTec.Model;

public static class FileSnapshotResources
{
    public static T FrozenCopy<T>(T source) where T : Freezable
    {
        if (source == null || source.IsFrozen)
        {
            return source;
        }

        var clone = (T)source.CloneCurrentValue();
        clone.Freeze();
        return clone;
    }
}
