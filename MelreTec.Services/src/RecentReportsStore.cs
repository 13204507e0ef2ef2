/*
 * Keeps a most-recent-first list of report paths in a text file under the local application data
 * folder, one path per line, capped at 50 entries. Add moves a path to the front and drops any
 * case-insensitive duplicate, while GetExisting filters out paths no longer on disk. Both share
 * one lock for reading and writing the file within this process, and both log exceptions to the
 * console instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace MelreTec.Services
{
    /// <summary>
    /// Persists the most recently exported/imported report paths so the
    /// "Open Report" Recent strip can list them across restarts.
    /// </summary>
    public static class RecentReportsStore
    {
        /// <summary>
        /// Only the newest 50 paths are written, so the oldest entry falls off when a 51st is
        /// added.
        /// </summary>
        private const int MaxStoredPaths = 50;
        private static readonly object Gate = new object();

        private static string StorePath()
        {
            string appData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            return Path.Combine(appData, "MelreTec Clariti", "recent-reports.txt");
        }

        public static void Add(string reportPath)
        {
            if (string.IsNullOrWhiteSpace(reportPath))
            {
                return;
            }

            try
            {
                // The read-modify-write runs under the lock so concurrent Adds in this process do
                // not lose each other's entries.
                lock (Gate)
                {
                    List<string> paths = ReadAll()
                        .Where(p => !string.Equals(p, reportPath, StringComparison.OrdinalIgnoreCase))
                        .ToList();
                    paths.Insert(0, reportPath);

                    string storePath = StorePath();
                    Directory.CreateDirectory(Path.GetDirectoryName(storePath));
                    File.WriteAllLines(storePath, paths.Take(MaxStoredPaths));
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Could not remember recent report: " + ex.Message);
            }
        }

        /// <summary>
        /// Recorded paths that still exist on disk.
        /// </summary>
        public static IReadOnlyList<string> GetExisting()
        {
            try
            {
                List<string> paths;
                lock (Gate)
                {
                    paths = ReadAll().ToList();
                }
                // Existence checks run outside the lock because they do not touch the store file.
                return paths.Where(File.Exists).ToList();
            }
            catch (Exception ex)
            {
                Console.WriteLine("Could not read recent reports: " + ex.Message);
                return new List<string>();
            }
        }

        private static IEnumerable<string> ReadAll()
        {
            string storePath = StorePath();
            if (!File.Exists(storePath))
            {
                return Enumerable.Empty<string>();
            }
            // ReadAllLines reads the file eagerly, so the lazy Where does not reopen it after the
            // lock is released; blank lines are skipped.
            return File.ReadAllLines(storePath).Where(l => !string.IsNullOrWhiteSpace(l));
        }
    }
}
