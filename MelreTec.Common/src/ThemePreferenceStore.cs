using System;
using System.IO;

namespace MelreTec.Common
{
    /// <summary>
    /// Keeps the chosen theme name between runs in a small file under the user's local AppData.
    /// </summary>
    public static class ThemePreferenceStore
    {
        /// <summary>The theme used when nothing valid is stored.</summary>
        private const string DefaultTheme = "Win11Light";

        private static string StorePath()
        {
            string appData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            return Path.Combine(appData, "MelreTec Clariti", "theme.txt");
        }

        /// <summary>
        /// The saved theme name, or the light theme when none is saved or the file can't be read.
        /// </summary>
        public static string LoadTheme()
        {
            try
            {
                string storePath = StorePath();
                if (File.Exists(storePath))
                {
                    string theme = File.ReadAllText(storePath).Trim();
                    if (theme.Length > 0)
                    {
                        return theme;
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Could not read the saved theme: " + ex.Message);
            }
            return DefaultTheme;
        }

        public static void SaveTheme(string themeName)
        {
            if (string.IsNullOrWhiteSpace(themeName))
            {
                return;
            }

            try
            {
                string storePath = StorePath();
                Directory.CreateDirectory(Path.GetDirectoryName(storePath));
                File.WriteAllText(storePath, themeName);
            }
            catch (Exception ex)
            {
                Console.WriteLine("Could not save the theme: " + ex.Message);
            }
        }
    }
}
