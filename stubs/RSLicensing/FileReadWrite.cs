// Stand-in for the file helper of the maker's licensing library, which is not available here.
// Reads and writes the licence files as plain text, exactly as given.
using System.IO;

namespace RSLicensing.Common
{
    public static class FileReadWrite
    {
        /// <summary>
        /// Returns the text of the file, or null when there is no such file.
        /// </summary>
        public static string ReadFile(string path)
        {
            if (!File.Exists(path))
                return null;

            return File.ReadAllText(path);
        }

        /// <summary>
        /// Replaces the text of the file. The file is opened rather than re-created, because
        /// Windows refuses to re-create a file marked hidden.
        /// </summary>
        public static void WriteFile(string path, string text)
        {
            using (var stream = new FileStream(path, FileMode.OpenOrCreate, FileAccess.Write))
            {
                stream.SetLength(0);
                using (var writer = new StreamWriter(stream))
                {
                    writer.Write(text);
                }
            }
        }
    }
}
