using System.Collections.Generic;
using System.Linq;

namespace MelreTec.Services
{
    /// <summary>
    /// Builds comma-separated lines. A field holding a comma, a quote or a line break is quoted,
    /// with its quotes doubled.
    /// </summary>
    public static class CsvFormatting
    {
        public static string JoinRow(IEnumerable<string> fields)
        {
            return string.Join(",", fields.Select(Escape));
        }

        private static string Escape(string field)
        {
            if (field == null)
            {
                return string.Empty;
            }
            if (field.IndexOfAny(new[] { ',', '"', '\r', '\n' }) < 0)
            {
                return field;
            }
            return "\"" + field.Replace("\"", "\"\"") + "\"";
        }
    }
}
