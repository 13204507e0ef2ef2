namespace MelreTec.ViewModel;

using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using Caliburn.Micro;
using Common;
using Model;

/// <summary>
/// VM for the plot properties modal.
/// </summary>
public class SeriesModalViewModel : ViewAware
{
  List<SeriesPropertiesEdit> _series;
  SeriesPropertiesEdit _selectedSeries;

  /// <summary>
  /// Initializes a new instance of the <see cref="SeriesModalViewModel"/> class.
  /// </summary>
  public SeriesModalViewModel()
  {
  }

  /// <summary>
  /// Gets or sets the plot config vm.
  /// </summary>
  public PlotConfigurationViewModel PlotConfigurationViewModel { get; set; }

  /// <summary>
  /// Gets the edit list for the series [ONLY FOR ANALYSIS TYPE].
  /// </summary>
  public List<SeriesPropertiesEdit> Series
  {
    get
    {
      // The list is built on first read, so PlotConfigurationViewModel must be set before Series
      // or SelectedSeries is read. The list is built once; later changes to the plot configuration
      // are not reflected.
      if (_series == null)
      {
        var listed = this.PlotConfigurationViewModel.MeasurementSummaryGroupDataSameAnalysisType;
        var groups = this.PlotConfigurationViewModel.MeasurementSummaryGroupData;
        _series = listed
          .Select(g => new SeriesPropertiesEdit(g, listed.Contains(SeriesFamily.ParentOf(groups, g))))
          .ToList();
        // The group already selected on the plot is preferred. The result is null when no series
        // are listed.
        _selectedSeries = _series.FirstOrDefault(s => s.Source == this.PlotConfigurationViewModel.SelectedGroup)
                          ?? _series.FirstOrDefault();
      }
      return _series;
    }
  }

  /// <summary>
  /// Gets or sets the selected series.
  /// </summary>
  public SeriesPropertiesEdit SelectedSeries
  {
    get
    {
      // Building the list assigns _selectedSeries, so this must run before the field is read.
      _ = Series; // realize the list
      return _selectedSeries;
    }
    set
    {
      // Does not build the list, so a value set before the first read of Series is replaced when
      // the list is built.
      _selectedSeries = value;
      NotifyOfPropertyChange(nameof(SelectedSeries));
    }
  }

  /// <summary>
  /// Determine if the Show column is visible.
  /// </summary>
  public bool IsShowColumnVisible => this.PlotConfigurationViewModel.SelectedGroup.AnalysisType == AnalysisType.Basic;

  /// <summary>
  /// Determine if the Marker column is visible.
  /// </summary>
  public bool IsMarkerColumnVisible => this.PlotConfigurationViewModel.SelectedGroup.AnalysisType != AnalysisType.IntrinsicViscosity;

  /// <summary>
  /// Disclaimer text shown at the bottom of the modal.
  /// </summary>
  public string DisclaimerText
  {
    get
    {
      // Follows the plot's selected group, not the dialog's SelectedSeries. Other analysis types
      // give an empty string.
      var selectedgroup = this.PlotConfigurationViewModel.SelectedGroup.AnalysisType;
      var disclaimerText = string.Empty;
      switch (selectedgroup)
      {
        case AnalysisType.Basic:
          disclaimerText = "Only series on the Basic graph are shown";
          break;
        case AnalysisType.Injectability:
          disclaimerText = "Only series on the Injection force graph are shown";
          break;
        case AnalysisType.IntrinsicViscosity:
          disclaimerText = "Only series on the Intrinsic viscosity graph are shown";
          break;
      }

      return disclaimerText;
    }
  }

  /// <summary>
  /// Command executed with the continue button is clicked.
  /// </summary>
  public System.Windows.Input.ICommand ContinueClicked =>
    CommandCache.GetOrCreate(this, nameof(ContinueClicked), _ => PublishParameters());

  /// <summary>
  /// Command executed with the cancel button is clicked.
  /// </summary>
  public System.Windows.Input.ICommand CancelClicked =>
    CommandCache.GetOrCreate(this, nameof(CancelClicked), _ => CloseWindow());

  /// <summary>
  /// True after Continue.
  /// </summary>
  public bool Saved { get; private set; }

  /// Continue: write every edited group back to its source, then redraw.
  private void PublishParameters()
  {
    Saved = true;
    // Every listed series is applied, edited or not. The charts are then redrawn once.
    foreach (var edit in Series)
    {
      edit.Apply();
    }
    RedrawCharts();
    CloseWindow();
  }

  private void CloseWindow()
  {
    // Cancel applies nothing, so the dialog-local edits are discarded.
    this.SafelyCloseWindow();
  }

  private void RedrawCharts()
  {
    this.PlotConfigurationViewModel.GraphAllSelectedSeries();
  }
}

/// <summary>
/// Dialog-local, bindable edit state for one series. Edits apply back to
/// the source on Continue.
/// </summary>
public class SeriesPropertiesEdit : PropertyChangedBase
{
  private bool _isPinned;
  private Color _color;
  private SolidColorBrush _brush;
  private ModelType _selModelType;
  private int _markerSize;
  private CustomDashStyle _selDashStyle;
  private int _lineThickness;
  private ErrorBarType _errorBarType;

  public SeriesPropertiesEdit(MeasurementSummaryGroupData source, bool isNested = false)
  {
    Source = source;
    IsNested = isNested;
    // A snapshot of the source; the source is untouched until Apply.
    _isPinned = source.IsPinned;
    _color = source.Color;
    _brush = new SolidColorBrush(source.Color);
    _selModelType = source.SelModelType;
    _markerSize = source.MarkerSize;
    _selDashStyle = source.SelDashStyle;
    _lineThickness = source.LineThickness;
    _errorBarType = source.ErrorBarType;
  }

  public MeasurementSummaryGroupData Source { get; }

  public string GroupName => Source.GroupName;

  /// <summary>True when the series' parent is listed in the dialog too.</summary>
  public bool IsNested { get; }

  /// <summary>The source's derived kind.</summary>
  public DerivedSeriesKind DerivedKind => Source.DerivedKind;

  public string KindChipText => Source.KindChipText;

  /// <summary>The source's provenance line.</summary>
  public string DerivedLabel => Source.DerivedLabel;

  /// <summary>The source's marker models.</summary>
  public IList<ModelType> MarkerModels => Source.MarkerModels;

  /// <summary>The source's dash styles.</summary>
  public IList<CustomDashStyle> CustomDashStyles => Source.CustomDashStyles;

  /// <summary>The source's error bar types.</summary>
  public IList<ErrorBarType> ErrorBarTypes => Source.ErrorBarTypes;

  public bool IsPinned
  {
    get => _isPinned;
    set
    {
      _isPinned = value;
      NotifyOfPropertyChange(nameof(IsPinned));
    }
  }

  public Color Color
  {
    get => _color;
    set
    {
      _color = value;
      // A new brush per color; the Brush notification lets bindings pick it up.
      _brush = new SolidColorBrush(value);
      NotifyOfPropertyChange(nameof(Color));
      NotifyOfPropertyChange(nameof(Brush));
    }
  }

  public SolidColorBrush Brush => _brush;

  public ModelType SelModelType
  {
    get => _selModelType;
    set
    {
      // Null is ignored, so a null pushed by a binding keeps the chosen marker.
      if (value == null)
      {
        return;
      }

      _selModelType = value;
      NotifyOfPropertyChange(nameof(SelModelType));
      NotifyOfPropertyChange(nameof(MarkerCaption));
    }
  }

  /// <summary>
  /// Null-safe because the source may start without a marker model.
  /// </summary>
  public string MarkerCaption => _selModelType?.Caption;

  public int MarkerSize
  {
    get => _markerSize;
    set
    {
      _markerSize = value;
      NotifyOfPropertyChange(nameof(MarkerSize));
    }
  }

  public CustomDashStyle SelDashStyle
  {
    get => _selDashStyle;
    set
    {
      if (value == null)
      {
        return;
      }

      _selDashStyle = value;
      NotifyOfPropertyChange(nameof(SelDashStyle));
      NotifyOfPropertyChange(nameof(IsLine));
      NotifyOfPropertyChange(nameof(DashStyle));
    }
  }

  public bool IsLine => _selDashStyle?.IsLine ?? false;

  public DashStyle DashStyle => _selDashStyle?.DashStyle;

  public int LineThickness
  {
    get => _lineThickness;
    set
    {
      _lineThickness = value;
      NotifyOfPropertyChange(nameof(LineThickness));
    }
  }

  public ErrorBarType ErrorBarType
  {
    get => _errorBarType;
    set
    {
      _errorBarType = value;
      NotifyOfPropertyChange(nameof(ErrorBarType));
      NotifyOfPropertyChange(nameof(HasErrorBars));
    }
  }

  public bool HasErrorBars => _errorBarType != ErrorBarType.None;

  /// <summary>Write the edit back to the source series.</summary>
  public void Apply()
  {
    // Pinning only applies to Basic series.
    if (Source.AnalysisType == AnalysisType.Basic)
    {
      // For other analysis types the source's pin state is left as it was.
      Source.IsPinned = _isPinned;
    }
    Source.Color = _color;
    // Every remaining value is written even when unchanged.
    Source.SelModelType = _selModelType;
    Source.MarkerSize = _markerSize;
    Source.SelDashStyle = _selDashStyle;
    Source.LineThickness = _lineThickness;
    Source.ErrorBarType = _errorBarType;
  }
}
