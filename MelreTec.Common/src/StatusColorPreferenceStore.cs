using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Media;

namespace MelreTec.Common
{
    /// <summary>
    /// Keeps the custom PASS/FAIL/Priming base colours between runs in a small file under the
    /// user's local AppData, one "Kind=#AARRGGBB" line per stored kind. Set* change the values in
    /// memory; Flush writes them. A kind with no line (or null) means Classic.
    /// </summary>
    public static class StatusColorPreferenceStore
    {
        private static readonly object Gate = new object();
        private static Dictionary<StatusColorKind, Color> _colors;

        private static string StorePath()
        {
            string appData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            return Path.Combine(appData, "MelreTec Clariti", "status-colors.txt");
        }

        public static Color? LoadPass() => Get(StatusColorKind.Pass);
        public static Color? LoadFail() => Get(StatusColorKind.Fail);
        public static Color? LoadPriming() => Get(StatusColorKind.Priming);

        public static void SetPass(Color? color) => Set(StatusColorKind.Pass, color);
        public static void SetFail(Color? color) => Set(StatusColorKind.Fail, color);
        public static void SetPriming(Color? color) => Set(StatusColorKind.Priming, color);

        /// <summary>
        /// Writes the current values to the file; an empty set leaves an empty file.
        /// </summary>
        public static void Flush()
        {
            try
            {
                lock (Gate)
                {
                    var lines = new List<string>();
                    foreach (var pair in StoredColors())
                    {
                        lines.Add(pair.Key + "=" + pair.Value.ToString());
                    }
                    string storePath = StorePath();
                    Directory.CreateDirectory(Path.GetDirectoryName(storePath));
                    File.WriteAllLines(storePath, lines);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Could not save the status colours: " + ex.Message);
            }
        }

        private static Color? Get(StatusColorKind kind)
        {
            lock (Gate)
            {
                return StoredColors().TryGetValue(kind, out var color) ? color : (Color?)null;
            }
        }

        private static void Set(StatusColorKind kind, Color? color)
        {
            lock (Gate)
            {
                if (color.HasValue)
                {
                    StoredColors()[kind] = color.Value;
                }
                else
                {
                    StoredColors().Remove(kind);
                }
            }
        }

        /// <summary>
        /// The stored values, read from the file on first use. Lines that name no kind are skipped.
        /// </summary>
        private static Dictionary<StatusColorKind, Color> StoredColors()
        {
            if (_colors != null)
            {
                return _colors;
            }

            _colors = new Dictionary<StatusColorKind, Color>();
            try
            {
                string storePath = StorePath();
                if (File.Exists(storePath))
                {
                    foreach (string line in File.ReadAllLines(storePath))
                    {
                        int separator = line.IndexOf('=');
                        if (separator > 0
                            && Enum.TryParse(line.Substring(0, separator).Trim(), out StatusColorKind kind)
                            && ColorConverter.ConvertFromString(line.Substring(separator + 1).Trim()) is Color color)
                        {
                            _colors[kind] = color;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Could not read the saved status colours: " + ex.Message);
            }
            return _colors;
        }
    }
}
