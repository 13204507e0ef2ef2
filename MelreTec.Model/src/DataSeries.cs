/*
 * Describes one chart series: its points plus drawing options such as color, dash styles, marker
 * and line sizes, error bars and a regression line. Members marked JsonIgnore are skipped when
 * serialized with Newtonsoft.Json. CloneForSnapshot builds a copy whose points, brush and line
 * type no longer follow the original, using FileSnapshotResources for the freezable parts.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using DevExpress.Xpf.Charts;
using Newtonsoft.Json;

namespace MelreTec.Model;

public class DataSeries
{
    public DataSeries()
    {
        RegressionDashStyle= DashStyles.Solid;
    }

    public string SeriesName { get; set; }
    [JsonIgnore]
    public string OwnerSeriesId { get; set; }
    [JsonIgnore]
    public bool IsSlopeOfOneLine { get; set; }
    [JsonIgnore]
    public bool IsUnfittedModelCurve { get; set; }
    public IEnumerable<PlotPoint> Values { get; set; }
    public SolidColorBrush Color { get; set; }
    public DashStyle LineType { get; set; }
    public bool IsEnabled { get; set; }
    [JsonIgnore]
    public Marker2DModel MarkerModel { get; set; }
    public int MarkerSize { get; set; }
    [JsonIgnore]
    public int EffectiveMarkerSize => MarkerSize <= 0 ? 1 : MarkerSize;
    [JsonIgnore]
    public bool HasVisibleMarker => MarkerSize > 0;
    public int LineThickness { get; set; }
    [JsonIgnore]
    public DashStyle DashStyle { get; set; }
    public bool ShowErrorbar { get; set; }
    public bool ShowRegressionLine { get; set; }
    [JsonIgnore]
    public DashStyle RegressionDashStyle { get; set; }
    public bool IsLine { get; set; }
    public bool IsBar { get; set; }

    internal DataSeries CloneForSnapshot()
    {
        var dataSeries = (DataSeries)MemberwiseClone();
        // Each PlotPoint is copied field by field into a new list, so a field added to PlotPoint
        // must also be added here. Null Values stay null. MarkerModel, DashStyle and
        // RegressionDashStyle stay shared with the source.
        dataSeries.Values = Values?.Select(point => new PlotPoint
        {
            SampleName = point.SampleName,
            YValue = point.YValue,
            XValue = point.XValue,
            ErrorValue = point.ErrorValue,
            Viscosity = point.Viscosity,
            ShearRate = point.ShearRate,
            ShearStress = point.ShearStress,
            ChipID = point.ChipID,
            RSquareSlopFit = point.RSquareSlopFit
        }).ToList();
        dataSeries.Color = FileSnapshotResources.FrozenCopy(Color);
        dataSeries.LineType = FileSnapshotResources.FrozenCopy(LineType);
        return dataSeries;
    }
}
