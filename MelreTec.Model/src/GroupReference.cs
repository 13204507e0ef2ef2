/*
 * Defines PlotPoint, the x/y/error value record that DataSeries holds in Values, and
 * GroupReference, a row tying a job, run and segment to shear rate, viscosity, concentration and
 * sample.
 */
using System.Collections.Generic;
using System.Linq;

namespace MelreTec.Model;

public class PlotPoint
{
    public string SampleName { get; set; }
    public double YValue { get; set; }
    public double XValue { get; set; }
    public double ErrorValue { get; set; }
    public double Viscosity { get; set; }
    public double ShearRate { get; set; }
    public double ShearStress { get; set; }
    public string ChipID { get; set; }
    public double RSquareSlopFit { get; set; }
}

public class GroupReference
{
    public string JobID { get; set; }
    public int RunID { get; set; }
    public double ShearRate { get; set; }
    public double Viscosity { get; set; }
    public double Concentration { get; set; }
    public int Segment { get; set; }
    public double SensorTemp { get; set; }
    public string RowId { get; set; }
    public string SampleName { get; set; }
    public List<int> Segments { get; set; }
    public bool IsDormant { get; set; }

    public GroupReference Clone()
    {
        // MemberwiseClone alone would share the Segments list, so the list is copied. Editing the
        // clone's list then leaves the original untouched, and null stays null.
        var clone = (GroupReference)MemberwiseClone();
        clone.Segments = Segments?.ToList();
        return clone;
    }
}
