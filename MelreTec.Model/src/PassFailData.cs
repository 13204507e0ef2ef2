/*
 * Sorts measurement segments into passed and failed lists, kept separately for original and
 * reprocessed results. The constructor starts all four lists empty.
 */
using System.Collections.Generic;

namespace MelreTec.Model;
public class PassFailData
{

    public PassFailData()
    {
        FailedSegments = new List<MeasurementRawData>();
        PassedSegments = new List<MeasurementRawData>();
        FailedReprocessedSegments = new List<MeasurementRawData>();
        PassedReprocessedSegments = new List<MeasurementRawData>();
    }

    public List<MeasurementRawData> FailedSegments { get; set; }
    public List<MeasurementRawData> PassedSegments { get; set; }
    public List<MeasurementRawData> FailedReprocessedSegments { get; set; }
    public List<MeasurementRawData> PassedReprocessedSegments { get; set; }

/// <summary>
/// Copies each list into a new one, so adding or removing segments on the clone leaves the source
/// lists alone. The MeasurementRawData objects themselves are still shared, and a null list stays
/// null.
/// </summary>
public PassFailData Clone()
    {
        return new PassFailData
        {
            FailedSegments = FailedSegments == null ? null : new List<MeasurementRawData>(FailedSegments),
            PassedSegments = PassedSegments == null ? null : new List<MeasurementRawData>(PassedSegments),
            FailedReprocessedSegments = FailedReprocessedSegments == null ? null : new List<MeasurementRawData>(FailedReprocessedSegments),
            PassedReprocessedSegments = PassedReprocessedSegments == null ? null : new List<MeasurementRawData>(PassedReprocessedSegments)
        };
    }
}
