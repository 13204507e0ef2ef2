/*
 * Represents a job and its runs in a selectable list. Selecting a job pushes the choice to every
 * run and, through JobRunData, on to each segment.
 */
using System.Collections.Generic;
using Caliburn.Micro;

namespace MelreTec.Model;
public class JobData : PropertyChangedBase
{
    private bool _isSelected;

    public string JobId { get; set; }
    public string Description { get; set; }
    public string Name { get; set; }
    public string Date { get; set; }
    public string User { get; set; }
    public int TempCtrlOn { get; set; }
    public int ViscometerType { get; set; }
    public bool IsSelected
    {
        get
        {
            return _isSelected;
        }
        set
        {
            _isSelected = value;
            SetJobRunDataSelection(value);
        }
    }
    public List<JobRunData> JobRunData { get; set; }

    private void SetJobRunDataSelection(bool val)
    {
        // JobRunData must be set before IsSelected is assigned, otherwise this loop throws a
        // NullReferenceException.
        foreach (JobRunData jobRunData in this.JobRunData)
        {
            jobRunData.IsSelected = val;
        }
    }

}
