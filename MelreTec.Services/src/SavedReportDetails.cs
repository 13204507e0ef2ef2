using GaldeBex;

namespace MelreTec.Services
{
    /// <summary>
    /// Metadata and inferred data type for a .rsrpt report.
    /// </summary>
    public sealed class SavedReportDetails
    {
        /// <summary>
        /// Both values are stored as given, with no validation.
        /// </summary>
        public SavedReportDetails(ReportMetadata metadata, ReportType reportType)
        {
            Metadata = metadata;
            ReportType = reportType;
        }

        public ReportMetadata Metadata { get; }

        public ReportType ReportType { get; }
    }
}
