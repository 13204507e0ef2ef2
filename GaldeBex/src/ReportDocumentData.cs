using System.Collections.Generic;

namespace GaldeBex;

/// <summary>
/// A snapshot of everything a report file contains. Report HTML is built
/// from this snapshot.
/// </summary>
public class ReportDocumentData
{
    public ReportDocInfo DocInfo { get; set; }
    public ReportMetadata Metadata { get; set; }

    /// <summary>Human-readable description of who did the export.</summary>
    public string ExportingUsers { get; set; }

    /// <summary>
    /// Report sections look charts up by Slot, ignoring case. The first match wins, and a slot with
    /// no chart renders an explanatory note instead.
    /// </summary>
    public List<ReportChartData> Charts { get; set; }
    public List<ReportSeriesRow> SeriesRows { get; set; }
    public List<ReportJobRow> JobRows { get; set; }
    public List<ReportIntrinsicRow> IntrinsicRows { get; set; }
    public List<ReportIntrinsic2Row> Intrinsic2Rows { get; set; }
    public List<ReportInjectabilityRow> InjectabilityRows { get; set; }

    /// <summary>
    /// One parameter of a series' model fit. One row per parameter per
    /// series.
    /// </summary>
    public List<ReportModelFitRow> ModelFitRows { get; set; }

    /// <summary>
    /// All lists start empty, so the HTML builders can count and enumerate them without null
    /// checks.
    /// </summary>
    public ReportDocumentData()
    {
        Charts = new List<ReportChartData>();
        SeriesRows = new List<ReportSeriesRow>();
        JobRows = new List<ReportJobRow>();
        IntrinsicRows = new List<ReportIntrinsicRow>();
        Intrinsic2Rows = new List<ReportIntrinsic2Row>();
        InjectabilityRows = new List<ReportInjectabilityRow>();
        ModelFitRows = new List<ReportModelFitRow>();
    }
}

public class ReportDocInfo
{
    public int SchemaVersion { get; set; }
    public string ReportType { get; set; }
    public string CreatedUtc { get; set; }
    public string AppVersion { get; set; }
}
