using System;
using System.Diagnostics;
using System.IO;

namespace MelreTec.Common
{
    /// <summary>
    /// Writes how long each startup step took, as milliseconds since the first mark, to
    /// startup-timing.log under the user's local AppData. The file is rewritten every run. Marks
    /// may come from any thread; a mark after Close is dropped.
    /// </summary>
    public static class StartupTimingLog
    {
        private static readonly object Gate = new object();
        private static readonly Stopwatch Clock = Stopwatch.StartNew();
        private static StreamWriter _writer;
        private static bool _closed;

        public static void Mark(string step)
        {
            lock (Gate)
            {
                if (_closed)
                {
                    return;
                }

                try
                {
                    if (_writer == null)
                    {
                        string appData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                        string folder = Path.Combine(appData, "MelreTec Clariti");
                        Directory.CreateDirectory(folder);
                        _writer = new StreamWriter(Path.Combine(folder, "startup-timing.log"), false) { AutoFlush = true };
                    }
                    _writer.WriteLine($"{Clock.ElapsedMilliseconds,8} ms  {step}");
                }
                catch (Exception ex)
                {
                    // Timing is only a diagnostic: a log that can't be written never stops startup.
                    _closed = true;
                    Console.WriteLine("Startup timing log disabled: " + ex.Message);
                }
            }
        }

        public static void Close()
        {
            lock (Gate)
            {
                _closed = true;
                _writer?.Dispose();
                _writer = null;
            }
        }
    }
}
