using System;

namespace MelreTec.Common
{
    /// <summary>
    /// Work that waits for a theme switch to finish: ThemeManager.ApplyTheme calls OnThemeApplied
    /// once every open window carries the new theme, and the subscribers run then.
    /// </summary>
    public static class DeferredThemeScope
    {
        public static event Action<string> ThemeApplied;

        public static void OnThemeApplied(string themeName)
        {
            ThemeApplied?.Invoke(themeName);
        }
    }
}
