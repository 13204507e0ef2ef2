/*
 * Plain data holders for one report snapshot, each class holding one row of a report table. Most
 * values are kept as preformatted strings rather than numbers. The HTML builders parse
 * numeric-looking strings at render time and show blanks as an em-dash.
 */
namespace GaldeBex;

/// <summary>
/// One row of a measurement/file series' data.
/// </summary>
public class ReportSeriesRow
{
    public string Id { get; set; }
    public string IndexValue { get; set; }
    /// <summary>
    /// Together with SeriesName, this forms the grouping key for the per-series data tables, which
    /// are ordered by this value. Model-fit rows are matched on it alone.
    /// </summary>
    public int SeriesId { get; set; }
    public string SeriesName { get; set; }

    public string SampleName { get; set; }
    public int RunId { get; set; }
    /// <summary>
    /// If any row of a series has this set, that series' whole table gains the True Shear Rate and
    /// True Viscosity columns.
    /// </summary>
    public bool IsWRM { get; set; }

    /// <summary>
    /// Parameter values are strings. Numeric ones are reformatted at render time, and non-numeric
    /// ones are shown as written.
    /// </summary>
    public string Param1 { get; set; }
    public string Param2 { get; set; }
    public string Param3 { get; set; }
    /// <summary>
    /// The builders read names and units from the first series row only. A blank name there hides
    /// that parameter in the Sample Properties grid.
    /// </summary>
    public string Param1Name { get; set; }
    public string Param2Name { get; set; }
    public string Param3Name { get; set; }
    public string Param1Units { get; set; }
    public string Param2Units { get; set; }
    public string Param3Units { get; set; }

    public double Concentration { get; set; }
    public double SensorTemperature { get; set; }

    public string ShearRate { get; set; }
    public string TrueShearRate { get; set; }
    public string Viscosity { get; set; }
    public string TrueViscosity { get; set; }

    public int NumSegments { get; set; }
    public int Segment { get; set; }
    public string RelativeStandardDeviation { get; set; }

    /// <summary>The series' own chart color (ARGB), for the data-table
    /// color swatch.</summary>
    public int ColorArgb { get; set; }

    public double XAxisData { get; set; }
    public double YAxisData { get; set; }

    public string JobName { get; set; }
    public string JobDescription { get; set; }
    public string InjectionRate { get; set; }
    public string InjectionForce { get; set; }
}

public class ReportJobRow
{
    public string IndexValue { get; set; }
    public string JobId { get; set; }
    public string Description { get; set; }
    public string Name { get; set; }
    public string RunId { get; set; }
    public string SampleName { get; set; }
    public string Vial { get; set; }
}

public class ReportIntrinsicRow
{
    public string SeriesName { get; set; }
    public string Type { get; set; }
    public string IV { get; set; }
    public string Slope { get; set; }
    public string Constant { get; set; }
    public string RSquared { get; set; }
    public string Rh { get; set; }
    public string Mw { get; set; }
    public string Temperature { get; set; }
}

public class ReportIntrinsic2Row
{
    public string SeriesName { get; set; }
    public string Huggins { get; set; }
    public string Kraemer { get; set; }
    public string Martin { get; set; }
    public string Concentration { get; set; }
    public string Viscosity { get; set; }
    public string RSD { get; set; }
    public string EVF { get; set; }
}

public class ReportInjectabilityRow
{
    public string SeriesName { get; set; }
    public string NeedleLength { get; set; }
    public string NeedleInnerDiameter { get; set; }
    public string BarrelInnerDiameter { get; set; }
    public string InjectionRate { get; set; }
    public string ShearRate { get; set; }
    public string PlateauViscosity { get; set; }
    public string NonNewtonianInjectionForce { get; set; }
    public string NewtonianInjectionForce { get; set; }
    public string SampleBehavior { get; set; }
    public string OnsetShearRate { get; set; }
    public string PowerLawIndex { get; set; }
    public string Offset { get; set; }
    public string ClusterSize { get; set; }
    public string Notes { get; set; }
}

/// <summary>
/// One parameter of a curve series' model fit.
/// </summary>
public class ReportModelFitRow
{
    public int SeriesId { get; set; }
    public string SeriesName { get; set; }
    public string Model { get; set; }
    /// <summary>
    /// For this field, Model and RSquared, only the series' first row (lowest ParamIndex) is read.
    /// "Converged" in any letter case shows the parameter values; anything else hides them.
    /// </summary>
    public string Convergence { get; set; }
    public string RSquared { get; set; }
    /// <summary>
    /// Sort key for a series' parameters; ties keep list order.
    /// </summary>
    public int ParamIndex { get; set; }
    public string ParamName { get; set; }
    public string ParamValue { get; set; }
}
