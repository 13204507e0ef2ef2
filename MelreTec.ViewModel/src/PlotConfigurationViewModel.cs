using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Xml.Serialization;
using Caliburn.Micro;
using CommonServiceLocator;
using MelreTec.Event;
using MelreTec.Events;
using MelreTec.Model;
using MelreTec.Repositories;
using System.Windows.Media;
using System.Collections.ObjectModel;
using MelreTec.Common;


namespace MelreTec.ViewModel;

public class PlotConfigurationViewModel : PropertyChangedBase, IPlotConfigurationViewModel, IHandle<InjectionSettingsCommittedEvent>
{
    private readonly IEventAggregator _eventAggregator;
    private DynamicallyAssignPlotConfigurationEditorsData _plotConfigurationData;
    private List<System.ComponentModel.PropertyDescriptor> _properties;
    private List<string> _xAxisDataType;
    private List<string> _yAxisDataType;
    private ObservableCollection<MeasurementSummaryGroupData> _measurementSummaryGroupData;
    private ObservableCollection<MeasurementSummaryGroupData> _measurementSummaryGroupDataSameAnalysisType;
    private readonly IAuditRepository _auditRepository;
    public List<string> TickMarks { get; set; }
    public DynamicallyAssignPlotConfigurationEditorsData PlotConfigurationData
    {
        get { return _plotConfigurationData; }
        set
        {
            _plotConfigurationData = value;
            // This clears the cached descriptors so Properties rebuilds them against the new
            // object.
            _properties = null;
        }
    }

    public List<string> XAxisDataType
    {
        get { return _xAxisDataType; }
        set
        {
            _xAxisDataType = value;
            NotifyOfPropertyChange(() => XAxisDataType);
        }
    }
    public List<string> YAxisDataType
    {
        get { return _yAxisDataType; }
        set
        {
            _yAxisDataType = value;
            NotifyOfPropertyChange(() => YAxisDataType);
        }
    }

    public static List<string> DATATYPES_WITH_ERROR_BAR = new List<string>()
    {
        "Viscosity (mPa-S)",
        "Processed Viscosity (mPa-S)",
        "Chip Temperature (C)",
        "App. Shear Rate (1/s)",
        "True Viscosity (mPa-S)",
        "True Shear Rate (1/s)"
    };

    public PlotConfigurationViewModel(IEventAggregator eventAggregator)
    {
        _eventAggregator = eventAggregator;
        PlotConfigurationData = new DynamicallyAssignPlotConfigurationEditorsData();
        // The property setter, not the field, is used so the collection gets its CollectionChanged
        // hook.
        MeasurementSummaryGroupData = new ObservableCollection<MeasurementSummaryGroupData>();
        MeasurementSummaryGroupDataSameAnalysisType = new ObservableCollection<MeasurementSummaryGroupData>();
        SelectedItems = new ObservableCollection<MeasurementSummaryGroupData>();
        _auditRepository = ServiceLocator.Current.GetInstance<IAuditRepository>();
        TickMarks = new List<string> { "Major", "Minor", "Off" };
        // Subscribing comes last, so Handle can run only after the collections exist.
        _eventAggregator.Subscribe(this);
    }

    public void Handle(InjectionSettingsCommittedEvent message)
    {
        RefreshSeriesSummaries();
    }

    public ProcessWorkflowViewModel Parent { get; set; }

    public List<Tuple<string, string, string, string, string>> ParameterInfo { get; set; }

    public void SetTickMarks(string text)
    {
        PlotConfigurationData.TickMarks = text;
    }

    public ObservableCollection<MeasurementSummaryGroupData> MeasurementSummaryGroupData
    {
        get
        {
            return _measurementSummaryGroupData;
        }
        set
        {
            MeasurementSummaryGroupData previous = _selectedGroup;
            // The old collection is unhooked so it stops refreshing summaries once it has been
            // replaced.
            if (_measurementSummaryGroupData != null) _measurementSummaryGroupData.CollectionChanged -= OnSeriesCollectionChanged;
            _measurementSummaryGroupData = value;
            if (value != null) value.CollectionChanged += OnSeriesCollectionChanged;
            RefreshSeriesSummaries();
            NotifyOfPropertyChange(()=> MeasurementSummaryGroupData);

            // Keep the selection when the new collection still contains the
            // previously selected group.
            if (previous != null && _selectedGroup == null && value != null &&
                value.Contains(previous)) SelectedGroup = previous;

            // A null collection is signalled with null args, in the same way as a cleared
            // selection.
            AnalysisAvailableEvent?.Invoke(this, value != null ? new EventArgs() : null);
        }
    }

    // The list summaries derive entirely from the collection, so any change
    // other than a move refreshes them.
    private void OnSeriesCollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        if (e.Action != System.Collections.Specialized.NotifyCollectionChangedAction.Move) RefreshSeriesSummaries();
    }

    public ObservableCollection<MeasurementSummaryGroupData> MeasurementSummaryGroupDataSameAnalysisType
    {
        get
        {
            return _measurementSummaryGroupDataSameAnalysisType;
        }
        set
        {
            _measurementSummaryGroupDataSameAnalysisType = value;
            NotifyOfPropertyChange(() => MeasurementSummaryGroupDataSameAnalysisType);
        }
    }

    private MeasurementSummaryGroupData _selectedGroup;
    public MeasurementSummaryGroupData SelectedGroup
    {
        get
        {
            return _selectedGroup;
        }
        set
        {
            Select(value, keepShownSeries: false);
        }
    }

    // Selecting a row from a workflow snapshot (undo/redo) redraws all the
    // series shown instead of resolving what to chart from the selection.
    public void RestoreSelection(MeasurementSummaryGroupData group)
    {
        Select(group, keepShownSeries: true);
    }

    private void Select(MeasurementSummaryGroupData value, bool keepShownSeries)
    {
        if (value == null)
        {
            _selectedGroup = null;
            Parent?.ApplyHighlight();
            // Clearing the selection raises AnalysisAvailableEvent with null args. Handlers treat
            // null as "no analysis".
            AnalysisAvailableEvent?.Invoke(this, null);
            return;
        }

        // This must be computed before _selectedGroup is overwritten; otherwise groupChanged would
        // always be false.
        bool groupChanged = !ReferenceEquals(_selectedGroup, value);
        _selectedGroup = value;
        // Parent is dereferenced here without a check, so it must be set before a non-null group
        // is selected.
        Parent.SetAnalysisType(value.AnalysisType, false);

        // A blank TickMark on the group leaves the panel's current setting in place.
        SyncPlotConfigurationTickMarks(value);
        
        if (value.AnalysisParameters != null && value.AnalysisParameters.Any())
        {
            // SkipPlot is set because the branches below decide what is charted.
            _eventAggregator.PublishOnUIThread(new AnalysisParameterEvent() { AnalysisParameters = value.AnalysisParameters, SkipPlot = true });
        }
        // The same-type list is rebuilt before SelectedGroup is notified, so bindings see both
        // together.
        UpdateMeasurementSummarySameAnalysisType();
        NotifyOfPropertyChange(() => SelectedGroup);

        // A newly selected group is charted alone, unless pinned series are
        // drawn beside it.
        if (keepShownSeries)
        {
            GraphAllSelectedSeries();
        }
        else if (groupChanged)
        {
            if (DrawsPinnedSeries(value)) GraphAllSelectedSeries();
            else GraphOnlyTheSelected(value);
        }
        else if (value.AnalysisParameters != null && value.AnalysisParameters.Any())
        {
            GraphAllSelectedSeries();
        }
        else if (value.AnalysisType != AnalysisType.Basic)
        {
            // Reselecting a shear series keeps the chart as it is.
            GraphOnlyTheSelected(value);
        }

        Parent.ApplyHighlight();

        // SkipPlot above skips the plot refresh, so notify the single point
        // selector directly.
        Parent.IntrinsicAnalysisWorkflowViewModel?.NotifyOfPropertyChange(nameof(IntrinsicAnalysisWorkflowViewModel.ShowSinglePointSelector));

        AnalysisAvailableEvent?.Invoke(this, value != null ? new EventArgs() : null);
    }

    private ObservableCollection<MeasurementSummaryGroupData> _selectedItems;
    public ObservableCollection<MeasurementSummaryGroupData> SelectedItems
    {
        get
        {
            return _selectedItems;
        }
        set
        {
            _selectedItems = value;
        }
    }

    public void UpdateSelectedGroup(MeasurementSummaryGroupData value)
    {
        // This bypasses Select: there is no notification, redraw, highlight or tick mark sync.
        _selectedGroup = value;
    }

    public IEnumerable<PropertyDescriptor> Properties
    {
        get { return _properties ?? (_properties = TypeDescriptor.GetProperties(PlotConfigurationData).Cast<PropertyDescriptor>().ToList()); }
    }


    public void SetMeasurementSummaryGroupDataSameAnalysisType(string ownerSeriesId)
    {
        var selectedGroup = SelectedGroup;
        // The resulting list is always either empty or the single owner group.
        var ownerGroup = SeriesFamily.FindById(MeasurementSummaryGroupData, ownerSeriesId);

        // Only an owner of the selected group's analysis type is compared.
        if (selectedGroup == null || ownerGroup == null || ownerGroup.AnalysisType != selectedGroup.AnalysisType)
        {
            MeasurementSummaryGroupDataSameAnalysisType = new ObservableCollection<MeasurementSummaryGroupData>();
            return;
        }

        var filtered = new ObservableCollection<MeasurementSummaryGroupData>();
        filtered.Add(ownerGroup);
        MeasurementSummaryGroupDataSameAnalysisType = filtered;
    }

    public void UpdateMeasurementSummarySameAnalysisType()
    {
        // With no selection, the previous same-type list is kept unchanged.
        if (_selectedGroup != null)
        {
            // IV series are also matched on IsSolomonIV, so the two IV variants are never
            // compared.
            if (_selectedGroup.AnalysisType == AnalysisType.IntrinsicViscosity) // For IV, only compare with other series of the same type (i.e. if the selected series is an IV, only show other IVs)
            {
                MeasurementSummaryGroupDataSameAnalysisType = new ObservableCollection<MeasurementSummaryGroupData>(
                    MeasurementSummaryGroupData.Where(g => g.AnalysisType == _selectedGroup.AnalysisType && g.IsSolomonIV == _selectedGroup.IsSolomonIV));
            }
            else
            {
                MeasurementSummaryGroupDataSameAnalysisType = new ObservableCollection<MeasurementSummaryGroupData>(
                    MeasurementSummaryGroupData.Where(g => g.AnalysisType == _selectedGroup.AnalysisType));
            }
        }
    }

    /// <summary>
    /// Synchronizes the tick marks configuration in the Plot Configuration panel (i.e. y-axis scaling Linear Auto, Linear Control, Logarithmic Control) 
    /// to the selected group's configuration
    /// </summary>
    /// <param name="selectedGroup">The selected group.</param>
    private void SyncPlotConfigurationTickMarks(MeasurementSummaryGroupData selectedGroup)
    {
        if (selectedGroup == null) return;

        // Sets the PlotConfigurationData for displaying on the UI Plot Configuration Panel
        if (!string.IsNullOrWhiteSpace(selectedGroup.TickMark))
        {
            PlotConfigurationData.SetTickMarksSilently(selectedGroup.TickMark);
        }
    }

    /// <summary>
    /// Explicit override of the drawn series, set around a results export so
    /// PDF graphs show the completion lists rather than the live pins.
    /// </summary>
    public IReadOnlyCollection<MeasurementSummaryGroupData> DrawnSeriesOverride { get; set; }

    // Pinned shear series are drawn beside a selected shear series.
    public bool IsDrawn(MeasurementSummaryGroupData series)
    {
        if (series == null) return false;
        // A set override beats the selection, so a selected series outside the override is not
        // drawn.
        if (DrawnSeriesOverride != null) return DrawnSeriesOverride.Contains(series);
        if (ReferenceEquals(series, _selectedGroup)) return true;
        return series.IsPinned && series.AnalysisType == AnalysisType.Basic &&
            _selectedGroup?.AnalysisType == AnalysisType.Basic;
    }

    public List<MeasurementSummaryGroupData> DrawnSeries(AnalysisType analysisType)
    {
        // The result keeps the order of MeasurementSummaryGroupData.
        return MeasurementSummaryGroupData.Where(g => g.AnalysisType == analysisType && IsDrawn(g)).ToList();
    }

    // Whether a selected shear series is drawn together with other pinned
    // shear series.
    public bool DrawsPinnedSeries(MeasurementSummaryGroupData selected)
    {
        // Pinned series are never drawn while an override is set. selected must not be null.
        return DrawnSeriesOverride == null &&
               selected.AnalysisType == AnalysisType.Basic &&
               MeasurementSummaryGroupData.Any(g => !ReferenceEquals(g, selected) && g.IsPinned && g.AnalysisType == AnalysisType.Basic);
    }

    public void TogglePin(MeasurementSummaryGroupData group)
    {
        // Only shear series can be pinned; other types are ignored. The pin still flips with no
        // shear selection, but the redraw waits until one is selected.
        if (group == null || group.AnalysisType != AnalysisType.Basic) return;
        group.IsPinned = !group.IsPinned;
        // Redraw while a shear series is selected so the pin shows at once.
        if (_selectedGroup?.AnalysisType == AnalysisType.Basic) GraphAllSelectedSeries();
    }

    public void GraphAllSelectedSeries()
    {
        // Handlers receive null EventArgs and do the actual redraw.
        GroupConfigChangeEvent?.Invoke(this, null);
    }

    public void GraphOnlyTheSelected(MeasurementSummaryGroupData selectedGroup)
    {
        _eventAggregator.PublishOnUIThread(new GraphSelectedGroup() { SelectedGroup = selectedGroup });
        
    }

    public void UpdateXAndYAxisDataTypes()
    {
        // The fields are assigned directly, so no change notification is raised for either list.
        // ParameterInfo must not be null. Both lists get identical "Name (Unit)" entries; an Item2
        // of "Viscosity" with an Item3 of "mPa-S" gives "Viscosity (mPa-S)".
        _xAxisDataType = new List<string>();
        _yAxisDataType = new List<string>();
        foreach (var item in ParameterInfo)
        {
            XAxisDataType.Add(item.Item2 + " (" + item.Item3 + ")");
            YAxisDataType.Add(item.Item2 + " (" + item.Item3 + ")");
        }
    }

    public EventHandler GroupConfigChangeEvent;

    public EventHandler AnalysisAvailableEvent;

    /// <summary>
    /// Creates a new MeasurementSummaryGroupData from the selected rows. If you select two rows of data, you can combine them as a group into the
    /// AnalysisSummaryDataGrid to graph and analyze them together (e.g. by ploting the viscosity and stress of the two rows)
    /// </summary>
    /// <param name="selectedRows">The selected rows (MeasurementSummaryData. You get these from the MeasurementSummaryDataGrid control)</param>
    /// <param name="isWrm">Whether or not this will be a WRM calibration curve.</param>
    /// <param name="parent">The source series for derived-series lineage; null for base selections.</param>
    /// <param name="analysisType">The analysis type (Shear, IV, or InjectionForce).</param>
    /// <param name="references">The rows an IV or injection force series is built from; null for the base series.</param>
    /// <param name="seriesName">A series name already chosen; when empty, the name prompt is shown.</param>
    /// <param name="availableModels">The models the analysis offers; null takes the summary grid's models.</param>
    /// <returns>The MeasurementSummaryGroupData.</returns>
    public MeasurementSummaryGroupData CreateNewGroup(List<MeasurementSummaryData> selectedRows, bool isWrm,
        MeasurementSummaryGroupData parent, AnalysisType analysisType, List<GroupReference> references, string seriesName,
        IEnumerable<ModelFitType> availableModels = null)
    {
        var group = new MeasurementSummaryGroupData { AutoScaleMode = AutoScaleMode.FullRange };

        // Every analysis family offers Off.
        List<ModelFitType> offered;
        if (availableModels != null)
        {
            offered = availableModels.ToList();
        }
        else
        {
            Parent.SummaryDataGridViewModel.FlushSelectionSummary();
            offered = Parent.SummaryDataGridViewModel.AvailableModels.Select(m => m.ModelFitType).ToList();
        }
        // Off is always placed first: an offer of [A, B] becomes [Off, A, B].
        offered.Insert(0, ModelFitType.None);
        group.ModelFittingData.AvailableModels = offered.ToArray();

        // The IV and injection force branches later replace these rows with references.
        foreach (var row in selectedRows)
        {
            group.Rows.Add(new GroupReference
            {
                RowId = row.RowId,
                JobID = row.ID,
                RunID = row.RunID,
                ShearRate = row.ShearRate_1_S,
                Viscosity = row.Viscosity_mPa_S,
                Concentration = row.Concentration_mg_mL,
                Segment = row.Segment,
                Segments = row.Segments?.ToList(),
                SensorTemp = row.SensorTemperature_C,
                SampleName = row.SampleName
            });
        }

        group.ParentId = parent?.SeriesId;

        if (isWrm)
        {
            group.GroupName = SeriesNaming.BuildName(parent?.GroupName, DerivedSeriesKind.Wrm, false);
            _auditRepository.AddAuditEvent("AddWRMSeries", Environment.UserName, "Created new WRM series: " + group.GroupName);
            group.WRMData = selectedRows;
            group.IsWrmData = true;
            group.IsBaseData = false;
            // ParameterInfo needs at least three entries: index 1 gives the X axis and index 2 the
            // Y axis.
            group.XAxisDataType = ParameterInfo[1].Item2 + " (" + ParameterInfo[1].Item3 + ")";
            group.YAxisDataType = ParameterInfo[2].Item2 + " (" + ParameterInfo[2].Item3 + ")";
            group.IsXScaleLogarithmic = true;
            group.IsYScaleLogarithmic = true;

            // A WRM calibration only makes sense over a shear analysis, so it
            // drops the models that do not apply to it from the parent's offer.
            if (parent != null)
            {
                // This replaces the offer set above. The parent's list is the source, so its
                // leading Off is kept. The analysisType argument is not applied on the WRM branch.
                var catalog = parent.ModelFittingData.AvailableModels
                    .Where(m => m != ModelFitType.RossMinton &&
                                m != ModelFitType.Quadratic).ToArray();
                group.ModelFittingData.AvailableModels = catalog;
            }
        }
        else
        {
            switch (analysisType)
            {
                case AnalysisType.Basic:
                    // An empty name opens the prompt. Cancelling it returns null before anything
                    // is inserted, so callers must handle null.
                    if (string.IsNullOrEmpty(seriesName) && !SeriesNameModal(out seriesName))
                    {
                        _auditRepository.AddAuditEvent("CancelledSeries", Environment.UserName, "User cancelled creation of the series");
                        return null;
                    }
                    group.GroupName = seriesName;
                    group.AnalysisType = analysisType;
                    group.IsWrmData = false;
                    group.IsBaseData = true;

                    group.XAxisDataType = ParameterInfo[1].Item2 + " (" + ParameterInfo[1].Item3 + ")";
                    group.YAxisDataType = ParameterInfo[2].Item2 + " (" + ParameterInfo[2].Item3 + ")";
                    break;
                case AnalysisType.IntrinsicViscosity:
                    group.GroupName = SeriesNaming.BuildName(parent?.GroupName, DerivedSeriesKind.Intrinsic, false);
                    group.AnalysisType = analysisType;
                    group.IsBaseData = false;
                    group.Rows = references;
                    group.XAxisDataType = "Concentration (mg/mL)";
                    group.YAxisDataType = "Reduced & Inherent Viscosity (mL/g)";

                    _auditRepository.AddAuditEvent("IVSeriesCreated", Environment.UserName, "Created new IV series: " + group.GroupName);

                    // If Iso-Vama or True-Shear was used and Indexed by Concentration, the X-Axis of the Plot needs to be adjust to display 'Concentration'.
                    var analysisParamaters = parent?.AnalysisParameters;
                    // This changes the parent's axis, not the new series' axis. It needs at least
                    // two analysis parameters, and only the first one's SecondColumn is checked.
                    if (analysisParamaters != null && analysisParamaters.Count >= 2)
                    {
                        if (!string.IsNullOrEmpty(analysisParamaters[0].SecondColumn))
                        {
                            parent.XAxisDataType = "Concentration (mg/mL)";
                        }
                    }

                    break;
                case AnalysisType.Injectability:
                    // Injection force series start on log-log axes, like WRM.
                    group.GroupName = SeriesNaming.BuildName(parent?.GroupName, DerivedSeriesKind.Injectability, false);
                    group.AnalysisType = analysisType;
                    group.Rows = references;
                    group.IsBaseData = false;
                    group.XAxisDataType = "Injection Rate(ml / s)";
                    group.YAxisDataType = "Injection Force (N)";
                    group.IsXScaleLogarithmic = true;
                    group.IsYScaleLogarithmic = true;

                    _auditRepository.AddAuditEvent("IFSeriesCreated", Environment.UserName, "Created new IF series: " + group.GroupName);
                    break;

            }
        }

        // Styling runs before the insert below, so the new series is not yet among its peers and
        // cannot count its own colour and marker as taken.
        ApplyNextSeriesStyle(group);
        // A new series inherits the vertical scaling strategy the researcher last
        // applied, rather than resetting every series to auto-scaling.
        if (string.IsNullOrWhiteSpace(group.TickMark))
        {
            group.TickMark = PlotConfigurationData.TickMarks;
        }
        // The insert raises CollectionChanged, which refreshes every list summary with the new
        // series included.
        MeasurementSummaryGroupData.Insert(TreeInsertIndex(parent), group);
        NotifyOfPropertyChange(()=> MeasurementSummaryGroupData);
        return group;
    }

    // Marker shapes the palette pairing steps through per color, so overlaid
    // curves stay distinct on screen and in print.
    private static readonly string[] SeriesMarkerOrder =
    {
        "Circle",
        "Square",
        "Triangle",
        "Star",
        "Polygon",
        "Ring",
        "Cross",
    };

    // Each new series pairs the next free palette color with the next marker
    // shape among its peers of the same analysis type; once every pair is
    // taken, the colors cycle.
    private void ApplyNextSeriesStyle(MeasurementSummaryGroupData series)
    {
        var colors = MelreTec.Common.ThemeManager.Instance.CurrentSeriesPalette;
        var usedStyles = new HashSet<(int Index, string Shape)>();
        foreach (var peer in MeasurementSummaryGroupData.Where(g => g.AnalysisType == series.AnalysisType))
        {
            // A peer whose colour is not in the current palette gives -1 and reserves nothing.
            int index = Array.IndexOf(colors, peer.Color);
            if (index >= 0) usedStyles.Add((index, peer.MarkerShape));
        }
        // Shape is the outer loop, so every palette colour is used with Circle before any Square
        // appears. With three colours and peers at (0, Circle) and (1, Circle), the new series
        // gets colour 2 with Circle, and the next one gets colour 0 with Square.
        foreach (var shape in SeriesMarkerOrder)
            for (int index = 0; index < colors.Length; index++)
                if (!usedStyles.Contains((index, shape)))
                {
                    series.Color = colors[index];
                    // First throws if MarkerModels has no entry whose caption matches the shape.
                    series.SelModelType = series.MarkerModels.First(m => m.Caption == shape);
                    return;
                }
        // Reached only when every colour and shape pair is taken; the marker is left unchanged.
        // With three colours and 21 used pairs, the series gets colors[21 % 3], which is
        // colors[0].
        series.Color = colors[usedStyles.Count % colors.Length];
    }

    // A derived series lands right after the last member of its parent's
    // family; any other series is appended.
    private int TreeInsertIndex(MeasurementSummaryGroupData parent)
    {
        var list = MeasurementSummaryGroupData;
        int parentIndex = parent == null ? -1 : SeriesFamily.LastIndexOfFamily(list, parent);
        // If the parent's family ends at index 4, the new series goes to index 5. A parent that is
        // missing or not found appends the series.
        return parentIndex >= 0 ? parentIndex + 1 : list.Count;
    }

    /// <summary>
    /// Recomputes the list summary of every series from the current collection.
    /// </summary>
    public void RefreshSeriesSummaries()
    {
        var list = MeasurementSummaryGroupData;
        if (list == null) return;
        foreach (var group in list)
        {
            var summary = SeriesListSummary(group, SeriesFamily.ParentOf(list, group));
            if (group.ListSummary != summary) group.ListSummary = summary;
        }
    }

    // Each branch reduces the live context the series draws from: points
    // count the active rows, and a concentration range shows only once the
    // runs' concentrations are all on hand.
    private static string SeriesListSummary(MeasurementSummaryGroupData group, MeasurementSummaryGroupData parent)
    {
        switch (group.DerivedKind)
        {
            case DerivedSeriesKind.Wrm:
                return PointsText(ActivePointCount(group));
            case DerivedSeriesKind.Injectability:
                return NeedleSummary(group.InjectionSettings);
            case DerivedSeriesKind.Intrinsic:
                return ConcentrationSummary(group, parent);
            default:
                return $"Basic · {PointsText(ActivePointCount(group))}";
        }
    }

    /// <summary>
    /// 1 gives "1 point", and 0 or 5 give "0 points" or "5 points".
    /// </summary>
    private static string PointsText(int count) => count == 1 ? "1 point" : $"{count} points";

    private static int ActivePointCount(MeasurementSummaryGroupData group)
    {
        // WRM counts the rows its calibration holds, minus the dormant ones
        if (group.IsWrmData && group.WRMData != null)
        {
            // For 10 WRM rows with 2 of them dormant, this gives "8 points".
            var dormant = group.RowIdSet(r => r.IsDormant, true);
            return group.WRMData.Count(row => !dormant.Contains(row.RowId));
        }
        // Non-WRM series count their distinct row ids.
        return group.RowIdSet().Count;
    }

    private static string NeedleSummary(InjectionSettings settings)
    {
        string length = $"{settings.NeedleLength:0.##} mm needle";
        var gauges = Iso9626NeedleTable.EntriesWithNeedleID(settings.NeedleID).Select(e => e.Gauge).Distinct().ToList();
        // One distinct gauge gives text such as "27G · 12.7 mm needle". Zero or several gauges
        // fall back to the inner diameter, as in "0.26 mm ID · 12.7 mm needle". settings must not
        // be null.
        return gauges.Count == 1 ? $"{gauges[0]}G · {length}" : $"{settings.NeedleID:0.###} mm ID · {length}";
    }

    // Lists the run count and the concentration range once the concentrations
    // of all runs are ready.
    private static string ConcentrationSummary(MeasurementSummaryGroupData group, MeasurementSummaryGroupData parent)
    {
        var runs = IvConcentrationTable.RunConcentrations(group, parent);
        var concentrations = IvConcentrationTable.ReadyConcentrations(runs.Select(r => r.Item2).ToList(), out _);
        // Null means some run's concentration is not ready yet.
        if (concentrations == null) return "Needs concentrations";

        string count = runs.Count == 1 ? "1 run" : $"{runs.Count} runs";
        double min = concentrations.Min(), max = concentrations.Max();
        // For 3 runs spanning 1 to 5 this gives "3 runs · 1–5 mg/mL". Equal bounds show a single
        // value.
        string range = min == max ? $"{min:0.###}" : $"{min:0.###}–{max:0.###}";
        return $"{count} · {range} mg/mL";
    }

    private bool SeriesNameModal(out string name)
    {
        var vm = new SeriesNameModalViewModel(MeasurementSummaryGroupData.Select(m => m.GroupName).ToList());
        var manager = new WindowManager();
        manager.ShowDialog(vm);

        // The name is copied even when the dialog is invalid; in that case the caller discards it
        // and cancels.
        name = vm.SeriesName;
        return vm.IsValid;
    }
}
