/*
 * Represents one run of a job, naming its sample and protocols and holding its processed segments.
 * Its IsSelected setter raises a change notification, then pushes the same value onto every
 * segment.
 */
using System.Collections.Generic;
using Caliburn.Micro;

namespace MelreTec.Model;

public class JobRunData : PropertyChangedBase
{
    private bool _isSelected;
    public string JobId { get; set; }
    public int RunID { get; set; }
    public string SampleName { get; set; }
    public int MeasurementProtocolId { get; set; }
    public string MeasurementProtocolName { get; set; }
    public string AutoSamplerProtocolName { get; set; }
    public string CleaningProtocolName { get; set; }
    public string RecipeName { get; set; }
    public string ManualSamplerProtocolName { get; set; }
    public bool IsSelected
    {
        get
        {
            return _isSelected;
        }
        set
        {
            _isSelected = value;
            NotifyOfPropertyChange(nameof(IsSelected));
            SetJobRunDataSelection(value);
        }
    }

    public List<MeasurementProcessedData> SegmentData { get; set; }


    private void SetJobRunDataSelection(bool val)
    {
        // SegmentData must be non-null when IsSelected is set, otherwise the loop throws. An empty
        // list simply selects nothing.
        foreach (MeasurementProcessedData segmentData in SegmentData)
        {
            segmentData.IsSelected = val;
        }
    }

    public int TempCtrlOn { get; set; }
}
