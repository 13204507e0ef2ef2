/*
 * Holds one plotted series: its chart styling (colour, marker, dash style, axis scaling, error
 * bars), its analysis results and its series metadata, and raises change notifications for
 * bindings. The constructor builds the marker and dash-style choice lists before setting defaults,
 * because the selection setters resolve against those lists. The axis bound setters and the
 * custom-scale flags are coupled: setting any bound turns the matching flag on, and clearing a
 * flag nulls both of its bounds. Both snapshot methods start from CloneFileData, which
 * memberwise-copies the object and then swaps rows, WRM rows and analysis objects for their own
 * clones. The metadata region computes the derived kind and the derive/edit flags from
 * AnalysisType, IsWrmData, IsBaseData and IsReference.
 */
using DevExpress.Xpf.Charts;
using Newtonsoft.Json;
using MelreTec.Common;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows.Media;

namespace MelreTec.Model
{
    [Serializable()]
    public class MeasurementSummaryGroupData : INotifyPropertyChanged
    {
        /// <summary>
        /// Second change hook, raised with null event args only by the GroupName and TickMark
        /// setters; NonSerialized keeps its subscribers out of serialized state.
        /// </summary>
        [NonSerialized]
        public EventHandler PropertyChangedEvent;

        private string _groupName;
        private Color _color;
        private SolidColorBrush _solidColorBrush;
        private string _tickMark;
        private int _markerSize;
        private int _lineThickness;
        private CustomDashStyle _selCustomDashStyle;
        private Marker2DModel _markerModel;
        private ModelType _selModelType;
        private bool _isLine;
        private double? _xAxisMin;
        private double? _xAxisMax;
        private double? _yAxisMin;
        private double? _yAxisMax;
        private bool _hasCustomXAxisScale;
        private bool _hasCustomYAxisScale;
        private double? _xAxisMargin;
        private double? _yAxisMargin;
        private double? _xAxisMajorStep;
        private double? _yAxisMajorStep;
        private int? _xAxisMinorDivisions;
        private int? _yAxisMinorDivisions;
        private bool _isXScaleLogarithmic;
        private bool _isYScaleLogarithmic;
        private AutoScaleMode _autoScaleMode;
        private IList<ErrorBarType> _errorBarTypes;
        private bool _isWRMData;
        private bool _isBaseData;
        private string _parentId;
        private string _listSummary;
        private bool _isPinned;
        private bool _isReference;

        private DataSeries _hugginsDataSeries = new DataSeries();
        private DataSeries _kraemerDataSeries = new DataSeries();
        private DataSeries _martinDataSeries = new DataSeries();
        private DataSeries _solomonDataSeries = new DataSeries();
        private InjectionSettings _injectionSettings = new InjectionSettings();
        private ModelFittingData _modelFittingData = new ModelFittingData();
        private List<AnalysisParameters> _analysisParameters = new List<AnalysisParameters>();

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// CallerMemberName fills the name only when no argument is given; every caller in this
        /// class passes the name explicitly.
        /// </summary>
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Order matters: CreateMarkerModels selects Circle, and CreateDashStyleList selects the
        /// first, transparent entry, which sets DashStyle to Solid and IsLine to false.
        /// _markerModel is then replaced through the field, so that step raises no notification.
        /// </summary>
        public MeasurementSummaryGroupData()
        {
            CreateMarkerModels();
            CreateDashStyleList();
            Rows = new List<GroupReference>();
            _tickMark = "Major";
            _markerModel = new CircleMarker2DModel();
            MarkerSize = 10;
            LineThickness = 2;
            IsLine = false;
            ErrorBarType = ErrorBarType.STDV;
        }

        //Calibration meida viscosity
        public double SolventViscosity { get; set; }
        public double MediaViscosity { get; set; }
        public InjectionSettings InjectionSettings { get => _injectionSettings; set => _injectionSettings = value; }
        public ModelFittingData ModelFittingData { get => _modelFittingData; set => _modelFittingData = value; }
        public List<AnalysisParameters> AnalysisParameters { get => _analysisParameters; set => _analysisParameters = value; }

        //public data in result view.
        public DataSeries HugginsDataSeries { get => _hugginsDataSeries; set => _hugginsDataSeries = value; }
        public DataSeries KraemerDataSeries { get => _kraemerDataSeries; set => _kraemerDataSeries = value; }
        public DataSeries MartinDataSeries { get => _martinDataSeries; set => _martinDataSeries = value; }
        public DataSeries SolomonDataSeries { get => _solomonDataSeries; set => _solomonDataSeries = value; }
        public bool IsSolomonIV { get; set; }
        public SinglePointIVMethod SinglePointMethod { get; set; }

        //Specific Chart Data
        public String GroupName
        {
            get { return _groupName; }
            set
            {
                _groupName = value;
                PropertyChangedEvent?.Invoke(this, null);
                OnPropertyChanged(nameof(GroupName));
            }
        }
        public List<GroupReference> Rows { get; set; }
        /// <summary>
        /// Builds the set of row ids. A null Rows is treated as empty, dormant rows are dropped
        /// unless includeDormant is true, the predicate runs after the dormant filter, and null or
        /// empty ids are skipped. Duplicates collapse. Example: ids "a", "a" and "" plus a dormant
        /// "b" give {"a"}.
        /// </summary>
        public HashSet<string> RowIdSet(Func<GroupReference, bool> predicate = null, bool includeDormant = false)
        {
            IEnumerable<GroupReference> rows = Rows ?? Enumerable.Empty<GroupReference>();
            if (!includeDormant) rows = rows.Where(r => !r.IsDormant);
            if (predicate != null) rows = rows.Where(predicate);
            return new HashSet<string>(rows.Select(r => r.RowId).Where(id => !string.IsNullOrEmpty(id)));
        }
        /// <summary>
        /// Each assignment builds a new SolidColorBrush from the colour and sets it through the
        /// property, so SolidColorBrush is notified before Color.
        /// </summary>
        public Color Color {
            get { return _color; }
            set
            {
                _color = value;
                SolidColorBrush = new SolidColorBrush(value);
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Color"));
            }
        }
        public SolidColorBrush SolidColorBrush
        {
            get { return _solidColorBrush; }
            set
            {
                _solidColorBrush = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("SolidColorBrush"));
            }
        }
        public String TickMark
        {
            get { return _tickMark; }
            set
            {
                _tickMark = value;
                PropertyChangedEvent?.Invoke(this, null);
            }
        }
        /// <summary>
        /// A null value is ignored, so a selection once made is never cleared. A selection copies
        /// its DashStyle and IsLine into those two properties.
        /// </summary>
        [JsonIgnore]
        public CustomDashStyle SelDashStyle
        {
            get
            {
                return _selCustomDashStyle;
            }
            set
            { 
                if(value != null)
                {
                    _selCustomDashStyle = value;
                    DashStyle = value.DashStyle;
                    IsLine = value.IsLine;
                }
            }
        }
        
        /// <summary>
        /// Unlike the axis properties, the LineThickness, IsLine and MarkerSize setters raise no
        /// change notification, so bound views are not told about changes made from code.
        /// </summary>
        public int LineThickness
        {
            get { return _lineThickness; }
            set {
                _lineThickness = value;
            }
        }


        /// <summary>
        /// Not written to JSON; the marker choice is carried by the MarkerShape caption instead.
        /// </summary>
        [JsonIgnore]
        public Marker2DModel MarkerModel
        {
            get {  return _markerModel; }
            set {
                _markerModel = value;
                OnPropertyChanged(nameof(MarkerModel));
            }
        }
        public bool IsLine
        {
            get { return _isLine; }
            set { 
                _isLine = value;
            }
        }
        public int MarkerSize
        {
            get { return _markerSize; }
            set {
                _markerSize = value;
            }
        }

        //Axis min, max
        public double? XAxisMin
        {
            get => _xAxisMin;
            set
            {
                _xAxisMin = value;
                // A non-null bound turns the X custom-scale flag on through the field, without a
                // HasCustomXAxisScale notification; assigning null leaves the flag as it was.
                if (value.HasValue) _hasCustomXAxisScale = true;
                OnPropertyChanged(nameof(XAxisMin));
            }
        }

        public double? XAxisMax
        {
            get => _xAxisMax;
            set
            {
                _xAxisMax = value;
                if (value.HasValue) _hasCustomXAxisScale = true;
                OnPropertyChanged(nameof(XAxisMax));
            }
        }

        public double? YAxisMin
        {
            get => _yAxisMin;
            set
            {
                _yAxisMin = value;
                // Same coupling as the X bounds: any non-null Y bound sets the Y custom-scale flag
                // without notifying it.
                if (value.HasValue) _hasCustomYAxisScale = true;
                OnPropertyChanged(nameof(YAxisMin));
            }
        }

        public double? YAxisMax
        {
            get => _yAxisMax;
            set
            {
                _yAxisMax = value;
                if (value.HasValue) _hasCustomYAxisScale = true;
                OnPropertyChanged(nameof(YAxisMax));
            }
        }

        /// <summary>
        /// Turning the flag off nulls both X bounds through their fields, so XAxisMin and XAxisMax
        /// raise no notification. Example: Min 0 and Max 10 leave the flag true; setting it to
        /// false makes both null. Turning it on leaves the bounds as they are.
        /// </summary>
        public bool HasCustomXAxisScale
        {
            get => _hasCustomXAxisScale;
            set
            {
                _hasCustomXAxisScale = value;
                if (!value)
                {
                    _xAxisMin = null;
                    _xAxisMax = null;
                }
                OnPropertyChanged(nameof(HasCustomXAxisScale));
            }
        }

        /// <summary>
        /// Same rule for Y: false clears YAxisMin and YAxisMax without notifying them.
        /// </summary>
        public bool HasCustomYAxisScale
        {
            get => _hasCustomYAxisScale;
            set
            {
                _hasCustomYAxisScale = value;
                if (!value)
                {
                    _yAxisMin = null;
                    _yAxisMax = null;
                }
                OnPropertyChanged(nameof(HasCustomYAxisScale));
            }
        }

        /// <summary>
        /// Margins, major steps, minor divisions and the log-scale flags are stored as given, with
        /// no range check, and null passes through unchanged.
        /// </summary>
        public double? XAxisMargin
        {
            get => _xAxisMargin;
            set
            {
                _xAxisMargin = value;
                OnPropertyChanged(nameof(XAxisMargin));
            }
        }

        public double? YAxisMargin
        {
            get => _yAxisMargin;
            set
            {
                _yAxisMargin = value;
                OnPropertyChanged(nameof(YAxisMargin));
            }
        }

        public double? XAxisMajorStep
        {
            get => _xAxisMajorStep;
            set
            {
                _xAxisMajorStep = value;
                OnPropertyChanged(nameof(XAxisMajorStep));
            }
        }

        public double? YAxisMajorStep
        {
            get => _yAxisMajorStep;
            set
            {
                _yAxisMajorStep = value;
                OnPropertyChanged(nameof(YAxisMajorStep));
            }
        }

        public int? XAxisMinorDivisions
        {
            get => _xAxisMinorDivisions;
            set
            {
                _xAxisMinorDivisions = value;
                OnPropertyChanged(nameof(XAxisMinorDivisions));
            }
        }

        public int? YAxisMinorDivisions
        {
            get => _yAxisMinorDivisions;
            set
            {
                _yAxisMinorDivisions = value;
                OnPropertyChanged(nameof(YAxisMinorDivisions));
            }
        }

        public bool IsXScaleLogarithmic
        {
            get => _isXScaleLogarithmic;
            set
            {
                _isXScaleLogarithmic = value;
                OnPropertyChanged(nameof(IsXScaleLogarithmic));
            }
        }

        public bool IsYScaleLogarithmic
        {
            get => _isYScaleLogarithmic;
            set
            {
                _isYScaleLogarithmic = value;
                OnPropertyChanged(nameof(IsYScaleLogarithmic));
            }
        }

        public AutoScaleMode AutoScaleMode
        {
            get => _autoScaleMode;
            set
            {
                _autoScaleMode = value;
                OnPropertyChanged(nameof(AutoScaleMode));
            }
        }

        /// <summary>
        /// Both choice lists are rebuilt by the constructor and are not written to JSON.
        /// </summary>
        [JsonIgnore]
        public List<ModelType> MarkerModels { get; set; }
        [JsonIgnore]
        public List<CustomDashStyle> CustomDashStyles { get; set; }
        /// <summary>
        /// Created lazily on first read as a copy of the static list, so each instance gets its own
        /// list and callers never touch the shared one.
        /// </summary>
        public IList<ErrorBarType> ErrorBarTypes => _errorBarTypes ?? (_errorBarTypes = new List<ErrorBarType>(s_errorBarTypes));
        public ErrorBarType ErrorBarType { get; set; }

        [JsonIgnore]
        public System.Windows.Media.DashStyle DashStyle { get; set; }
        [JsonIgnore]
        public ModelType SelModelType
        {
            get { return _selModelType; }
            set
            {
                if(value != null)
                {
                    _selModelType = value;
                    MarkerModel = value.Model;
                }
            }
        }

        /// <summary>
        /// Persisted form of the marker choice. The getter gives the selected entry's caption, or
        /// null. The setter looks the caption up in MarkerModels; a null or unknown caption, or a
        /// null list, leaves the current selection. Example: "Star" selects the Star entry, whose
        /// StarMarker2DModel becomes MarkerModel.
        /// </summary>
        public string MarkerShape
        {
            get { return _selModelType?.Caption; }
            set
            {
                var item = MarkerModels?.FirstOrDefault(m => m.Caption == value);
                if (item != null)
                {
                    SelModelType = item;
                }
            }
        }

        /// <summary>
        /// Built once per process from every ErrorBarType value, in the order Enum.GetValues
        /// returns them.
        /// </summary>
        private static readonly IList<ErrorBarType> s_errorBarTypes
            = Enum.GetValues(typeof(ErrorBarType)).Cast<ErrorBarType>().ToList();

        /// <summary>
        /// Seven choices. Only the first carries a transparent brush and IsLine false; the last
        /// uses a custom dash pattern with a single dash-array entry and offset 0. Selecting index
        /// 0 makes a new series start without a line.
        /// </summary>
        private void CreateDashStyleList()
        {
            List<CustomDashStyle> selList = new List<CustomDashStyle>();
            selList.Add(new CustomDashStyle() { Brush = Brushes.Transparent,DashStyle = System.Windows.Media.DashStyles.Solid, IsLine = false });
            selList.Add(new CustomDashStyle() { DashStyle = System.Windows.Media.DashStyles.Solid});
            selList.Add(new CustomDashStyle() { DashStyle = System.Windows.Media.DashStyles.Dash });
            selList.Add(new CustomDashStyle() { DashStyle = System.Windows.Media.DashStyles.Dot });
            selList.Add(new CustomDashStyle() { DashStyle = System.Windows.Media.DashStyles.DashDot });
            selList.Add(new CustomDashStyle() { DashStyle = System.Windows.Media.DashStyles.DashDotDot});
            selList.Add(new CustomDashStyle() { DashStyle = new System.Windows.Media.DashStyle(new DoubleCollection() { 4.6 }, 0) });
            CustomDashStyles = selList;
            SelDashStyle = CustomDashStyles[0];
        }

        /// <summary>
        /// The constructor selects a style and the setter ignores null, so after construction this
        /// returns the selected entry's pattern.
        /// </summary>
        public System.Windows.Media.DashStyle GetLineType()
        {
            return SelDashStyle.DashStyle;
        }

        // Export snapshot: display resources of the WRM rows are not carried.
        public MeasurementSummaryGroupData CloneForExportSnapshot()
        {
            // The brush, analysis parameters and the four data series stay shared with this
            // object, since CloneFileData does not replace them.
            return CloneFileData(includeDisplayResources: false);
        }

        // Reference snapshot: also freezes display resources, cloned analysis
        // parameters and plot-series results.
        public MeasurementSummaryGroupData CloneForReferenceSnapshot()
        {
            // Fields that are null here stay null in the clone. ErrorBarTypes.ToList creates this
            // object's lazy list if needed and gives the clone a separate list.
            var clone = CloneFileData(includeDisplayResources: true);
            clone._solidColorBrush = FileSnapshotResources.FrozenCopy(_solidColorBrush);
            clone._analysisParameters = _analysisParameters?.Select(parameter => parameter.CloneForSnapshot()).ToList();
            clone._hugginsDataSeries = _hugginsDataSeries?.CloneForSnapshot();
            clone._kraemerDataSeries = _kraemerDataSeries?.CloneForSnapshot();
            clone._martinDataSeries = _martinDataSeries?.CloneForSnapshot();
            clone._solomonDataSeries = _solomonDataSeries?.CloneForSnapshot();
            clone._errorBarTypes = ErrorBarTypes.ToList();
            return clone;
        }

        private MeasurementSummaryGroupData CloneFileData(bool includeDisplayResources)
        {
            // MemberwiseClone copies every field shallowly. Choice lists, selections, marker model
            // and DashStyle stay shared unless replaced below, and SeriesId is copied, so the
            // clone keeps the same id.
            var result = (MeasurementSummaryGroupData)MemberwiseClone();
            result.PropertyChanged = null;               // no sharing the live delegate
            // Cleared for the same reason, so setters on the clone never notify the source's
            // subscribers.
            result.PropertyChangedEvent = null;
            // A null Rows stays null; otherwise each row is replaced by its Clone.
            result.Rows = Rows?.Select(row => row.Clone()).ToList();
            result.WRMData = WRMData?.Select(row =>
            {
                var clone = row.Clone();
                // Without display resources the clone's BackColor is null; with them, it is a
                // frozen copy of the source row's brush.
                clone.BackColor = includeDisplayResources ? FileSnapshotResources.FrozenCopy(row.BackColor) : null;
                return clone;
            }).ToList();
            result._injectionSettings = _injectionSettings?.CloneForSnapshot();
            result._intrinsicViscosityResults = _intrinsicViscosityResults?.CloneForSnapshot();
            result._modelFittingData = _modelFittingData?.CloneForSnapshot();
            return result;
        }

        /// <summary>
        /// Reads the caption first, because CreateMarkerModels resets the selection to Circle, then
        /// restores it by caption from the new list. A null or unknown caption leaves Circle
        /// selected.
        /// </summary>
        public void ResetMarkerModels()
        {
            string shape = MarkerShape;
            CreateMarkerModels();
            _markerModel = new CircleMarker2DModel();
            MarkerShape = shape;
        }
        /// <summary>
        /// Eight choices with Circle first. Circle is selected at once, which also sets MarkerModel
        /// through SelModelType. Each call replaces the list, so earlier ModelType instances are no
        /// longer in it.
        /// </summary>
        private void CreateMarkerModels()
        {
            MarkerModels = new List<ModelType>();

            var circleModel = new ModelType() { Caption = "Circle", Model = new CircleMarker2DModel(), Image = null };
            MarkerModels.Add(circleModel);
            SelModelType = circleModel;

            MarkerModels.Add(new ModelType() { Caption = "Cross", Model = new CrossMarker2DModel(), Image = null });
            MarkerModels.Add(new ModelType() { Caption = "Dollar", Model = new DollarMarker2DModel(), Image = null });
            MarkerModels.Add(new ModelType() { Caption = "Polygon", Model = new PolygonMarker2DModel(), Image = null });
            MarkerModels.Add(new ModelType() { Caption = "Ring", Model = new RingMarker2DModel(), Image = null });
            MarkerModels.Add(new ModelType() { Caption = "Square", Model = new SquareMarker2DModel(), Image = null });
            MarkerModels.Add(new ModelType() { Caption = "Star", Model = new StarMarker2DModel(), Image = null });
            MarkerModels.Add(new ModelType() { Caption = "Triangle", Model = new TriangleMarker2DModel(), Image = null });
        }

        #region Series Metadata
        // Stable per-series identity, minted once at creation and kept by every clone.
        public string SeriesId { get; set; } = NewSeriesId();

        /// <summary>
        /// The "N" format gives 32 hex digits with no hyphens. MemberwiseClone skips the SeriesId
        /// initializer, so clones keep the source's id.
        /// </summary>
        public static string NewSeriesId() => System.Guid.NewGuid().ToString("N");

        public MelreTec.Common.AnalysisType AnalysisType { get; set; }
        public string XAxisDataType { get; set; }
        public string YAxisDataType { get; set; }
        /// <summary>
        /// HasEditableParameters is derived from this flag, so it is notified as well.
        /// </summary>
        public bool IsWrmData { get { return _isWRMData; } set { _isWRMData = value; OnPropertyChanged(nameof(IsWrmData)); OnPropertyChanged(nameof(HasEditableParameters)); } }
        // Raw shell data (one per channel file).
        public bool IsBaseData { get { return _isBaseData; } set { _isBaseData = value; OnPropertyChanged(nameof(IsBaseData)); OnPropertyChanged(nameof(CanDeriveSeries)); OnPropertyChanged(nameof(HasEditableParameters)); } }
        // Id of the base series this derived child was computed from. A plain string id
        // avoids a serialization reference cycle with the parent object.
        public string ParentId { get { return _parentId; } set { _parentId = value; OnPropertyChanged(nameof(ParentId)); OnPropertyChanged(nameof(IsDerived)); } }
        /// <summary>
        /// Any non-null ParentId counts, including an empty string.
        /// </summary>
        [JsonIgnore]
        public bool IsDerived { get { return ParentId != null; } }
        // Chip code for the derived kind.
        [JsonIgnore]
        public string KindChipText { get { return SeriesNaming.KindCode(DerivedKind); } }
        // Label for the derived kind; " (Ref)" is appended for references.
        [JsonIgnore]
        public string DerivedLabel { get { return SeriesNaming.KindLabel(DerivedKind) + (IsReference ? SeriesNaming.ReferenceTag : string.Empty); } }

        // Runtime-only one-line value summary. Not persisted.
        [JsonIgnore]
        public string ListSummary
        {
            get { return _listSummary; }
            set { _listSummary = value; OnPropertyChanged(nameof(ListSummary)); }
        }

        // Runtime-only pinned state.
        [JsonIgnore]
        public bool IsPinned
        {
            get { return _isPinned; }
            set { if (_isPinned != value) { _isPinned = value; OnPropertyChanged(nameof(IsPinned)); } }
        }

        // A data reference dropped onto the plot.
        public bool IsReference { get { return _isReference; } set { _isReference = value; OnPropertyChanged(nameof(IsReference)); OnPropertyChanged(nameof(CanDeriveSeries)); OnPropertyChanged(nameof(HasEditableParameters)); } }
        /// <summary>
        /// AnalysisType is checked first, so a WRM series whose AnalysisType is IntrinsicViscosity
        /// reports Intrinsic. AnalysisType is an auto-property, so changing it notifies neither
        /// this nor KindChipText or DerivedLabel.
        /// </summary>
        [JsonIgnore]
        public DerivedSeriesKind DerivedKind
        {
            get
            {
                if (AnalysisType == AnalysisType.IntrinsicViscosity) return DerivedSeriesKind.Intrinsic;
                if (AnalysisType == AnalysisType.Injectability) return DerivedSeriesKind.Injectability;
                if (IsWrmData) return DerivedSeriesKind.Wrm;
                return DerivedSeriesKind.None;
            }
        }
        // Only base data that is not a reference can derive series.
        [JsonIgnore]
        public bool CanDeriveSeries { get { return IsBaseData && !IsReference; } }
        // Whether the parameter row should be visible: derivable base data or WRM data.
        [JsonIgnore]
        public bool HasEditableParameters { get { return CanDeriveSeries || IsWrmData; } }
        // True when the series is an intrinsic viscosity analysis.
        [JsonIgnore]
        public bool IsIntrinsicSeries { get { return AnalysisType == AnalysisType.IntrinsicViscosity; } }
        // True when the series is an injectability (injection force) analysis.
        [JsonIgnore]
        public bool IsInjected { get { return AnalysisType == AnalysisType.Injectability; } }
        #endregion

        /// <summary>
        /// Not initialized, so it can be null; CloneFileData keeps a null as null.
        /// </summary>
        public List<MeasurementSummaryData> WRMData { get; set; }
        public IntrinsicViscosityResults IntrinsicViscosityResults { get => _intrinsicViscosityResults; set => _intrinsicViscosityResults = value; }
        /// <summary>
        /// Starts non-null, and CloneFileData gives each clone its own snapshot copy.
        /// </summary>
        private IntrinsicViscosityResults _intrinsicViscosityResults = new IntrinsicViscosityResults();
    }
}
