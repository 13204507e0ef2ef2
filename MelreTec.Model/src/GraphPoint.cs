/*
 * Carries one plotted measurement with viscosity, time, pressure, volume and pass/fail reasons,
 * several of them kept as preformatted strings.
 */
using System.Collections.Generic;
using System.Linq;

namespace MelreTec.Model;
public class GraphPoint
{
    public string Segment { get; set; }
    public double Viscosity { get; set; }
    public string DateTime { get; set; }
    public string TimeSpan { get; set; }
    public string Pressures { get; set; }
    public List<string> FailReasons { get; set; }
    public string RSquared { get; set; }
    public string DataType { get; set; }
    public double? Pressure1 { get; set; }

    public double? Pressure2 { get; set; }

    public double? Pressure3 { get; set; }

    public double? Pressure4 { get; set; }
    public double Volume { get; set; }
    public string DeltaViscOverVisc { get; set; }
    /// <summary>
    /// Rebuilt on each read by appending every reason followed by a newline, so ["A", "B"] gives
    /// "A\nB\n" with a trailing newline. Null or empty FailReasons give an empty string.
    /// </summary>
    public string FailReason
    {
        get
        {
            string failReason = "";
            if (FailReasons != null && FailReasons.Any())
            {
                foreach (string eachReason in FailReasons)
                {
                    failReason += eachReason + "\n";
                }
                return failReason;
            }
            return failReason;
        }
    }
}
