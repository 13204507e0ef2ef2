using System;
using System.Windows;
using MelreTec.View.Properties;

namespace Melretec.View
{
    /// <summary>
    /// The remembered bounds and state of the main window, read from the user settings.
    /// </summary>
    public class UserPreferences
    {
        public double WindowTop => Settings.Default.WindowTop;

        public double WindowLeft => Settings.Default.WindowLeft;

        public double WindowHeight => Settings.Default.WindowHeight;

        public double WindowWidth => Settings.Default.WindowWidth;

        /// <summary>
        /// The stored name parsed as a window state; an unknown name throws.
        /// </summary>
        public WindowState WindowState => Enum.Parse<WindowState>(Settings.Default.WindowState);
    }
}
