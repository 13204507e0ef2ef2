namespace GaldeBex;

using System.ComponentModel;

/// <summary>
/// Interface for pluggable report HTML builders that produce the body HTML for a report type.
/// </summary>
public interface IReportHtmlBuilder
{
    /// <summary>
    /// The report type this builder handles.
    /// </summary>
    ReportType ReportType { get; }

    /// <summary>
    /// Human-readable title of the report.
    /// </summary>
    string ReportTitle { get; }

    /// <summary>
    /// Produces the body HTML for the given <see cref="ReportDocumentData"/>.
    /// </summary>
    string BuildBody(ReportDocumentData document);
}

/// <summary>
/// Enumerates the report types the application can render.
/// </summary>
public enum ReportType
{
    /// <summary>
    /// Members have no explicit values, so they are numbered 0 to 3 in declaration order; inserting
    /// or reordering members changes the number of every member after it.
    /// </summary>
    [Description("Basic")]
    Basic,

    [Description("Intrinsic")]
    Intrinsic,

    [Description("Injectability")]
    Injectability,

    [Description("BasicWithCompare")]
    BasicWithCompare,
}
