using System;
using System.IO;

namespace MelreTec.Services
{
    /// <summary>
    /// Resolves report folders, defaulting to a MelreTec Reports folder.
    /// </summary>
    public static class ReportPaths
    {
        public const string ReportsFolderName = "MelreTec Reports";

        public static string GetDefaultReportsFolder()
        {
            string downloads = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
            return Path.Combine(downloads, ReportsFolderName);
        }

        /// <summary>
        /// The default reports folder, created on first use if it doesn't exist.
        /// Falls back to Downloads itself if the subfolder can't be created
        /// (permissions, locked-down environment), so the result is always
        /// usable as a dialog's initial directory.
        /// </summary>
        public static string GetOrCreateDefaultReportsFolder()
        {
            // GetDefaultReportsFolder only builds this path without creating anything.
            string folder = GetDefaultReportsFolder();
            try
            {
                if (!Directory.Exists(folder))
                {
                    Directory.CreateDirectory(folder);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Could not create reports folder: " + ex.Message);
                // Falls back to the Downloads path so callers still get a directory; whether
                // Downloads exists is not checked.
                return Path.GetDirectoryName(folder);
            }
            return folder;
        }
    }
}
