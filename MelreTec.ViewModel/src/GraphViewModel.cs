using Caliburn.Micro;
using DevExpress.Mvvm;
using DevExpress.Xpf.Charts;
using MelreTec.Common;
using MelreTec.Model;
using MelreTec.Services;
using GaldeBex;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

namespace MelreTec.ViewModel
{
    /// <summary>
    /// Inherits NotifyOfPropertyChange from Caliburn's PropertyChangedBase; most setters below call
    /// it by hand, and several also raise notifications for dependent computed properties.
    /// </summary>
    public class GraphViewModel : PropertyChangedBase
    {
        /// <summary>
        /// Each _lastAuto field remembers the title last generated automatically, so a live title
        /// still equal to it counts as unedited and may be replaced, while a title that differs was
        /// typed by the user.
        /// </summary>
        private string _lastAutoChartTitle = string.Empty;
        private string _lastAutoXAxisTitle = string.Empty;
        private string _lastAutoYAxisTitle = string.Empty;
        /// <summary>
        /// Holds lines taken off the chart by undo or remove-all; the top is the next line redo
        /// appends. FinishDrawingLine and ClearDrawnLines empty it.
        /// </summary>
        private readonly Stack<LineDraw> _redoStack = new Stack<LineDraw>();
        /// <summary>
        /// The setter raises no notification; ClearDataSeries and NotifyDataSeries are the paths
        /// that tell bindings the series changed.
        /// </summary>
        public ObservableCollection<DataSeries> DataSeries { get; set; }

        private PlotConfigurationViewModel _plotConfigurationViewModel;
        public PlotConfigurationViewModel PlotConfigurationViewModel
        {
            get => _plotConfigurationViewModel;
            // The PropertyChanged subscription moves from the old instance to the new one, so only
            // the current configuration refreshes this menu; without unsubscribing, a replaced
            // configuration would keep triggering RefreshMenuState.
            set
            {
                if(_plotConfigurationViewModel != null)
                    _plotConfigurationViewModel.PropertyChanged -= OnPlotConfigurationPropertyChanged;

                _plotConfigurationViewModel = value;

                if (_plotConfigurationViewModel != null)
                    _plotConfigurationViewModel.PropertyChanged += OnPlotConfigurationPropertyChanged;
            }
        }

        private void OnPlotConfigurationPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only a change of selected group matters here, because checks, captions and
            // auto-scale state in RefreshMenuState all read that group.
            if (e.PropertyName == nameof(PlotConfigurationViewModel.SelectedGroup))
                RefreshMenuState();
        }

        public AxisViewModel XAxisViewModel { get; set; }
        public AxisViewModel YAxisViewModel { get; set; }
        public ChartPropertiesModalViewModel ChartPropertiesModalViewModel { get; set; }

        /// <summary>
        /// An auto-property used purely as the backing store for XAxisLabel.
        /// </summary>
        private string _xAxisLabel { get; set; }
        public string XAxisLabel
        {
            get => _xAxisLabel;
            // The order matters: the axis title is updated first, then the chart title, which
            // reads both labels to build "Y vs X", and only then is the change notified. A null
            // label reaches ApplyAutoAxisTitle as an empty string.
            set
            {
                _xAxisLabel = value;

                ApplyAutoAxisTitle(XAxisViewModel, value ?? string.Empty, ref _lastAutoXAxisTitle);

                SetDefaultChartTitle();

                NotifyOfPropertyChange(nameof(XAxisLabel));
            }
        }

        private string _yAxisLabel { get; set; }
        public string YAxisLabel
        {
            get => _yAxisLabel;
            set
            {
                // Same sequence as XAxisLabel, with the Y axis's own auto-title baseline.
                _yAxisLabel = value;

                ApplyAutoAxisTitle(YAxisViewModel, value ?? string.Empty, ref _lastAutoYAxisTitle);

                SetDefaultChartTitle();

                NotifyOfPropertyChange(nameof(YAxisLabel));
            }
        }

        private string _tickMarks; // determines whether tick marks should be seen on the graph

        public string TickMarks
        {
            get => _tickMarks;
            set
            {
                _tickMarks = value;
                // Recomputes the two visibility flags on every assignment, even when the value is
                // unchanged.
                SetTickMarks();
            }
        }
        /// <summary>
        /// Plain auto-properties; SetTickMarks raises their notifications after changing them.
        /// </summary>
        public bool IsTickmarksVisible { get; set; }
        public bool IsTickmarksMinorVisible { get; set; }

        public void ClearDataSeries()
        {
            // A new collection instance is assigned rather than clearing the old one, and
            // NotifyDataSeries then tells bindings that DataSeries and everything derived from it
            // changed.
            DataSeries = new ObservableCollection<DataSeries>();
            NotifyDataSeries();
        }

        /// <summary>
        /// The comparisons are exact and case-sensitive; any value other than "Major", "Minor" or
        /// "Off" leaves both flags as they were, but the notifications are still raised.
        /// </summary>
        private void SetTickMarks()
        {
            if (TickMarks == "Major")
            {
                IsTickmarksVisible = true;
                IsTickmarksMinorVisible = false;
            }
            if (TickMarks == "Minor")
            {
                IsTickmarksVisible = false;
                IsTickmarksMinorVisible = true;
            }
            if (TickMarks == "Off")
            {
                IsTickmarksVisible = IsTickmarksMinorVisible = false;
            }
            NotifyOfPropertyChange(nameof(IsTickmarksVisible));
            NotifyOfPropertyChange(nameof(IsTickmarksMinorVisible));
        }

        /// <summary>
        /// Besides DataSeries, the labels and the empty-graph message are notified because the
        /// message depends on whether any points are plotted; RefreshMenuState then updates the
        /// menus against the current group.
        /// </summary>
        public void NotifyDataSeries()
        {
            NotifyOfPropertyChange(nameof(DataSeries));
            NotifyOfPropertyChange(nameof(XAxisLabel));
            NotifyOfPropertyChange(nameof(YAxisLabel));
            NotifyOfPropertyChange(nameof(EmptyGraphMessage));
            NotifyOfPropertyChange(nameof(HasEmptyGraphMessage));
            RefreshMenuState();
        }

        /// <summary>
        /// The new automatic title is the explicit argument when given, else "Y vs X" when both
        /// labels are set, else empty. It is applied only when the current title is empty or still
        /// equals the previous automatic one; with labels "Stress" and "Rate" an untouched title
        /// becomes "Stress vs Rate", while a typed title stays and the baseline is not updated.
        /// </summary>
        public void SetDefaultChartTitle(string chartTitle = "")
        {
            string newAuto = string.Empty;
            if (!string.IsNullOrEmpty(chartTitle))
                newAuto = chartTitle;
            else if (!string.IsNullOrEmpty(YAxisLabel) && !string.IsNullOrEmpty(XAxisLabel))
                newAuto = $"{YAxisLabel} vs {XAxisLabel}";

            // ChartPropertiesModalViewModel is created in the constructor, so it is present here.
            string current = ChartPropertiesModalViewModel.TitleContent;
            if (string.IsNullOrEmpty(current) || string.Equals(current, _lastAutoChartTitle, StringComparison.Ordinal))
            {
                _lastAutoChartTitle = newAuto;
                ChartPropertiesModalViewModel.TitleContent = newAuto;
            }
        }

        /// <summary>
        /// The label is replaced when it is empty, still equals the last automatic title, when the
        /// new automatic title is empty, or when that title changed. So an edited label survives
        /// only while the automatic title stays the same: with lastAuto "Rate" and label "Custom",
        /// setting "Rate" again keeps "Custom", but setting "Time" replaces it with "Time".
        /// </summary>
        private static void ApplyAutoAxisTitle(AxisViewModel axis, string newAuto, ref string lastAuto)
        {
            if (string.IsNullOrEmpty(axis.AxisLabel) || string.Equals(axis.AxisLabel, lastAuto, StringComparison.Ordinal)
                || string.IsNullOrEmpty(newAuto) || !string.Equals(newAuto, lastAuto, StringComparison.Ordinal))
                axis.AxisLabel = newAuto;
            // The baseline always moves to the new automatic title, whether or not the label was
            // replaced.
            lastAuto = newAuto;
        }

        /// <summary>
        /// Snapshots the live axis titles together with the auto-derived titles they were based on.
        /// </summary>
        public (string XTitle, string XAuto, string YTitle, string YAuto) GetAxisTitles()
            => (XAxisViewModel.AxisLabel, _lastAutoXAxisTitle, YAxisViewModel.AxisLabel, _lastAutoYAxisTitle);

        /// <summary>
        /// Meant to pair with GetAxisTitles around an operation that resets labels. For example,
        /// with saved XAuto "Rate", if XAxisLabel was later set to "Time" the baseline is now
        /// "Time", so the saved X title is dropped and the new automatic one stays.
        /// </summary>
        public void RestoreAxisTitles((string XTitle, string XAuto, string YTitle, string YAuto) saved)
        {
            // Restore a saved title only while the auto baseline still matches the one it was saved with.
            if (string.Equals(_lastAutoXAxisTitle, saved.XAuto, StringComparison.Ordinal))
                XAxisViewModel.AxisLabel = saved.XTitle;

            if (string.Equals(_lastAutoYAxisTitle, saved.YAuto, StringComparison.Ordinal))
                YAxisViewModel.AxisLabel = saved.YTitle;
        }

        /// <summary>
        /// The construction order matters: the commands exist before the menu items that reference
        /// them, and DrawnLines is assigned only after _undoMenuItem, _redoMenuItem and
        /// _removeAllMenuItem exist, because its setter and RaiseRedoState write to those items.
        /// </summary>
        public GraphViewModel()
        {
            ChartPropertiesModalViewModel = new ChartPropertiesModalViewModel();
            // A theme change of the default foreground recolors drawn lines that still carry the
            // old default color.
            ChartPropertiesModalViewModel.ThemeForegroundChanged += RecolorDefaultColoredLines;
            XAxisViewModel = new AxisViewModel { IsYAxis = false, Tab1Header = "Format X-axis", Tab2Header = "Axis title" };
            YAxisViewModel = new AxisViewModel { IsYAxis = true, Tab1Header = "Format Y-axis", Tab2Header = "Axis title" };
            // The final false disables DevExpress's command-manager requery, so CanExecute is
            // re-read only when RaiseCanExecuteChanged is called; this is why the Raise* helpers
            // below exist.
            _undoLastDrawnLineCommand = new DelegateCommand(UndoLastLine, () => HasDrawnLines, false);
            _redoLastDrawnLineCommand = new DelegateCommand(RedoLine, () => CanRedoLine, false);
            _removeAllDrawnLinesCommand = new DelegateCommand(RemoveAllLines, () => HasDrawnLines, false);
            _resetLegendSizeCommand = new DelegateCommand(ResetLegendSize, () => IsLegendResized, false);
            SetXAxisDataTypeCommand = new DelegateCommand<string>(SetXAxisDataType);
            SetYAxisDataTypeCommand = new DelegateCommand<string>(SetYAxisDataType);
            SetAutoScaleModeCommand = new DelegateCommand<string>(SetAutoScaleMode);
            ShowChartPropertiesDialogCommand = new DelegateCommand<string>(ShowChartProperties);
            // Reset-scale and copy-image are passed to the view as events; with no subscriber the
            // commands do nothing.
            ResetScaleCommand = new DelegateCommand(() => ResetScaleRequested?.Invoke(this, EventArgs.Empty));
            CopyImageCommand = new DelegateCommand(() => CopyImageRequested?.Invoke(this, EventArgs.Empty));
            LineDrawingModeMenuItem = new LineDrawingModeMenuItemInfo(ChartPropertiesModalViewModel)
            {
                Caption = "Line drawing mode"
            };
            LegendVisibilityMenuItem = new LegendVisibilityMenuItemInfo(ChartPropertiesModalViewModel);
            // The toggle commands only flip IsChecked on the menu items, so the keyboard or
            // toolbar path and the menu path share one state.
            ToggleLineDrawingModeCommand = new DelegateCommand(() => LineDrawingModeMenuItem.IsChecked = !LineDrawingModeMenuItem.IsChecked);
            ToggleLegendCommand = new DelegateCommand(() => LegendVisibilityMenuItem.IsChecked = !LegendVisibilityMenuItem.IsChecked);
            _undoMenuItem = new MenuItemInfo
            {
                Caption = "Undo last drawn line",
                ItemCommand = UndoLastDrawnLineCommand
            };
            _redoMenuItem = new MenuItemInfo
            {
                Caption = "Redo last drawn line",
                ItemCommand = RedoLastDrawnLineCommand
            };
            _removeAllMenuItem = new MenuItemInfo
            {
                Caption = "Remove all drawn lines",
                ItemCommand = RemoveAllDrawnLinesCommand
            };
            _resetLegendSizeMenuItem = new MenuItemInfo
            {
                Caption = "Reset legend size",
                ItemCommand = ResetLegendSizeCommand,
                IsVisible = false
            };
            // Both auto-scale items share SetAutoScaleModeCommand, and the same two instances sit
            // in the submenu and in AutoScaleToolbarItems, so one SetChecked call in
            // RefreshMenuState updates both places.
            _robustMenuItem = new MenuItemInfo { Caption = "Robust", ItemCommand = SetAutoScaleModeCommand, IsCheckable = true };
            _fullRangeMenuItem = new MenuItemInfo { Caption = "Full range", ItemCommand = SetAutoScaleModeCommand, IsCheckable = true };
            _autoScaleMenuItem = new MenuItemInfo
            {
                Caption = "Auto scale mode",
                SubItems = new List<MenuItemInfo> { _robustMenuItem, _fullRangeMenuItem }
            };
            AutoScaleToolbarItems = new List<MenuItemInfo> { _robustMenuItem, _fullRangeMenuItem };
            DrawnLines = new ObservableCollection<LineDraw>();
            // The redo stack is empty at this point, so this hides the redo menu item and sets
            // CanRedoLine false for bindings.
            RaiseRedoState();
            IsDrawingLine = false;
            StatusMessage = "";
        }

        private ObservableCollection<LineDraw> _drawnLines;
        public ObservableCollection<LineDraw> DrawnLines
        {
            get => _drawnLines;
            set
            {
                // The CollectionChanged subscription follows the collection instance, so adds,
                // removes and clears on the current collection refresh the undo and remove-all
                // state.
                if (_drawnLines != null) _drawnLines.CollectionChanged -= OnDrawnLinesChanged;
                _drawnLines = value;
                if (_drawnLines != null) _drawnLines.CollectionChanged += OnDrawnLinesChanged;
                NotifyOfPropertyChange(nameof(DrawnLines));
                RaiseDrawnLineCommandStates();
            }
        }

        private LineDraw _currentLine;
        public LineDraw CurrentLine
        {
            get => _currentLine;
            set
            {
                _currentLine = value;
                NotifyOfPropertyChange(nameof(CurrentLine));
            }
        }

        private bool _isDrawingLine;
        public bool IsDrawingLine
        {
            get => _isDrawingLine;
            set
            {
                _isDrawingLine = value;
                NotifyOfPropertyChange(nameof(IsDrawingLine));
            }
        }

        /// <summary>
        /// Begin drawing a new line at the given position.
        /// </summary>
        public void StartDrawingLine(Point position)
        {
            // Both the line-drawing feature and the drawing mode must be on; otherwise the press
            // is ignored and no line starts.
            if (!ChartPropertiesModalViewModel.EnableLineDrawing || !ChartPropertiesModalViewModel.IsDrawingMode)
                return;

            // The line starts with zero length at the press point and takes its color, thickness
            // and style from the chart properties at that moment.
            var line = new LineDraw();
            line.BeginGeometryUpdate();
            line.StartX = position.X;
            line.StartY = position.Y;
            line.EndX = position.X;
            line.EndY = position.Y;
            line.LineColor = ChartPropertiesModalViewModel.LineDrawingColor;
            line.LineThickness = ChartPropertiesModalViewModel.LineDrawingThickness;
            line.DrawLineStyle = ChartPropertiesModalViewModel.DrawLineStyle;
            line.EndGeometryUpdate();
            CurrentLine = line;
            IsDrawingLine = true;
        }

        /// <summary>
        /// Update the end point of the line while dragging.
        /// </summary>
        public void UpdateDrawingLine(Point position)
        {
            // Drag updates are ignored unless a line is in progress.
            if (!IsDrawingLine || CurrentLine == null) return;
            CurrentLine.BeginGeometryUpdate();
            // The try/finally keeps EndGeometryUpdate paired with BeginGeometryUpdate even if a
            // setter throws.
            try
            {
                CurrentLine.EndX = position.X;
                CurrentLine.EndY = position.Y;
                CurrentLine.LineType = ChartPropertiesModalViewModel.LineType;

                // Only add control point for rounded end caps
                if (CurrentLine.LineType == LineType.Curved)
                {
                    Point start = new Point(CurrentLine.StartX, CurrentLine.StartY);
                    Point end = position;
                    // The control point lies on the perpendicular through the midpoint, offset by
                    // half the line length up to 200. With start (0,0) and end (100,0): length
                    // 100, magnitude 50, controlDx 0 and controlDy 50, giving (50,50). A 600-long
                    // line is offset by only 200.
                    double dx = end.X - start.X;
                    double dy = end.Y - start.Y;
                    List<Point> points = new List<Point>();
                    double midX = (start.X + end.X) / 2;
                    double midY = (start.Y + end.Y) / 2;
                    double length = Math.Sqrt(dx * dx + dy * dy);
                    double magnitude = Math.Min(length * 0.5, 200); // Limit magnitude to 200 pixels
                    double controlDx = -dy / length * magnitude;
                    double controlDy = dx / length * magnitude;
                    points.Add(new Point(midX + controlDx, midY + controlDy));
                    // A fresh one-point list is assigned on every drag step rather than being
                    // edited in place.
                    CurrentLine.ControlPoints = points;
                }
                else
                {
                    // For non-curved lines the existing control-point list is emptied in place, so
                    // a line switched away from curved loses its bend.
                    CurrentLine.ControlPoints.Clear();
                }
            }
            finally { CurrentLine.EndGeometryUpdate(); }
        }

        private void OnDrawnLinesChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            RaiseDrawnLineCommandStates();
        }

        /// <summary>
        /// Called on every DrawnLines change; undo and remove-all share the HasDrawnLines condition
        /// for both their commands and their menu-item visibility, and HasLineHistory is notified
        /// because it depends on HasDrawnLines.
        /// </summary>
        private void RaiseDrawnLineCommandStates()
        {
            _undoLastDrawnLineCommand?.RaiseCanExecuteChanged();
            _removeAllDrawnLinesCommand?.RaiseCanExecuteChanged();
            _undoMenuItem.IsVisible = HasDrawnLines;
            _removeAllMenuItem.IsVisible = HasDrawnLines;
            NotifyOfPropertyChange(nameof(HasDrawnLines));
            NotifyOfPropertyChange(nameof(HasLineHistory));
        }

        /// <summary>
        /// The redo counterpart of RaiseDrawnLineCommandStates, called whenever _redoStack changes,
        /// because the stack raises no events of its own.
        /// </summary>
        private void RaiseRedoState()
        {
            _redoLastDrawnLineCommand?.RaiseCanExecuteChanged();
            _redoMenuItem.IsVisible = CanRedoLine;
            NotifyOfPropertyChange(nameof(CanRedoLine));
            NotifyOfPropertyChange(nameof(HasLineHistory));
        }

        // Lines drawn in the previous default color follow the theme to the new default color.
        private void RecolorDefaultColoredLines(Color previousDefault, Color newDefault)
        {
            // Lines waiting in _redoStack are recolored too, so a later redo brings them back in
            // the current theme color. Lines with any other color keep it.
            IEnumerable<LineDraw> lines = DrawnLines;
            // A null DrawnLines is treated as empty; colors are compared by value, so only lines
            // whose color exactly equals the previous default are changed.
            foreach (LineDraw line in (lines ?? Enumerable.Empty<LineDraw>()).Concat(_redoStack))
            {
                if (line.LineColor == previousDefault)
                    line.LineColor = newDefault;
            }
        }

        /// <summary>
        /// False when the collection is null as well as when it is empty.
        /// </summary>
        public bool HasDrawnLines => DrawnLines != null && DrawnLines.Count > 0;

        public bool CanRedoLine => _redoStack.Count > 0;

        /// <summary>
        /// True while there is anything to undo or to redo.
        /// </summary>
        public bool HasLineHistory => HasDrawnLines || CanRedoLine;

        /// <summary>
        /// RemoveAt raises CollectionChanged, which refreshes the undo and remove-all state; the
        /// property notification serves bindings to DrawnLines itself, and RaiseRedoState is needed
        /// because the stack grew.
        /// </summary>
        public void UndoLastLine()
        {
            if (DrawnLines.Count > 0)
            {
                LineDraw line = DrawnLines[DrawnLines.Count - 1];
                // The last drawn line moves onto _redoStack, and redo appends it back at the end.
                // Does nothing when no line is drawn.
                DrawnLines.RemoveAt(DrawnLines.Count - 1);
                _redoStack.Push(line);
                NotifyOfPropertyChange(nameof(DrawnLines));
                RaiseRedoState();
            }
        }

        /// <summary>
        /// Lines return in reverse order of removal: drawn [A, B], undo gives [A] with B stacked,
        /// and redo gives [A, B] again.
        /// </summary>
        public void RedoLine()
        {
            if (_redoStack.Count > 0)
            {
                LineDraw line = _redoStack.Pop();
                DrawnLines.Add(line);
                NotifyOfPropertyChange(nameof(DrawnLines));
                RaiseRedoState();
            }
        }

        public void RemoveAllLines()
        {
            if (DrawnLines.Count > 0)
            {
                // Pushing in reverse leaves the first drawn line on top of _redoStack, so redo
                // restores the lines in their drawn order. With [A, B, C] the stack ends up A over
                // B over C, and redo re-adds A, B, C. Lines undone before this stay beneath them
                // and are redone last, which keeps the overall order too.
                foreach (LineDraw line in DrawnLines.Reverse())
                    _redoStack.Push(line);
                // Unlike ClearDrawnLines, the removed lines stay redoable through _redoStack.
                DrawnLines.Clear();
                NotifyOfPropertyChange(nameof(DrawnLines));
                RaiseRedoState();
            }
        }

        /// <summary>
        /// Discards everything: the in-progress line, the redo history and all drawn lines, so
        /// nothing can be brought back by redo.
        /// </summary>
        public void ClearDrawnLines()
        {
            CancelDrawingLine();
            _redoStack.Clear();
            DrawnLines.Clear();
            NotifyOfPropertyChange(nameof(DrawnLines));
            RaiseRedoState();
        }

        /// <summary>
        /// Finish drawing the line at the given position and clear current line.
        /// </summary>
        public void FinishDrawingLine(Point position)
        {
            // The finishing point goes through the same geometry as UpdateDrawingLine, so the
            // final shape matches the last drag step even if the pointer moved since then.
            if (!IsDrawingLine || CurrentLine == null) return;
            CurrentLine.BeginGeometryUpdate();
            try
            {
                CurrentLine.EndX = position.X;
                CurrentLine.EndY = position.Y;
                CurrentLine.LineType = ChartPropertiesModalViewModel.LineType;

                // Add control point for rounded end caps
                if (CurrentLine.LineType == LineType.Curved)
                {
                    Point start = new Point(CurrentLine.StartX, CurrentLine.StartY);
                    Point end = position;
                    double dx = end.X - start.X;
                    double dy = end.Y - start.Y;
                    // Same control-point formula as in UpdateDrawingLine: the midpoint offset
                    // perpendicular by half the length, capped at 200.
                    double length = Math.Sqrt(dx * dx + dy * dy);
                    double magnitude = Math.Min(length * 0.5, 200); // Limit magnitude to 200 pixels
                    double midX = (start.X + end.X) / 2;
                    double midY = (start.Y + end.Y) / 2;
                    double controlDx = -dy / length * magnitude;
                    double controlDy = dx / length * magnitude;
                    Point controlPoint = new Point(midX + controlDx, midY + controlDy);
                    CurrentLine.ControlPoints = new List<Point> { controlPoint };
                }
            }
            finally { CurrentLine.EndGeometryUpdate(); }
            // Adding to DrawnLines raises CollectionChanged, which updates undo and remove-all. A
            // new line empties _redoStack, so redo state has to be raised separately here.
            DrawnLines.Add(CurrentLine);
            _redoStack.Clear(); // New line invalidates the old redo range
            RaiseRedoState();
            // The finished line now lives only in DrawnLines; clearing CurrentLine and
            // IsDrawingLine stops further drag updates from touching it.
            CurrentLine = null;
            IsDrawingLine = false;
        }

        /// <summary>
        /// Cancel current line drawing.
        /// </summary>
        public void CancelDrawingLine()
        {
            // Cancel current step
            CurrentLine = null;
            // Only the in-progress line is dropped; DrawnLines and the redo stack are left
            // unchanged.
            IsDrawingLine = false;
        }

        private DashStyle _dashStyle;
        public DashStyle DashStyle
        {
            get => _dashStyle;
            set
            {
                _dashStyle = value;
                NotifyOfPropertyChange(nameof(DashStyle));
            }
        }

        private int _lineThickness;
        public int LineThickness
        {
            get => _lineThickness;
            set
            {
                _lineThickness = value;
                NotifyOfPropertyChange(nameof(LineThickness));
            }
        }
        /// <summary>
        /// The order of the entries matters: BuildAxisOptions reads fixed positions (0, 1, 2, 5 and
        /// 6) from these lists.
        /// </summary>
        private List<string> _xAxisDataType;
        
        private List<string> _yAxisDataType;
        
        /// <summary>
        /// Rebuilt as a whole by CreateMenuItems; null until the first call, which
        /// SetXAndYAxisDataTypes uses to know a build is still needed.
        /// </summary>
        private List<MenuItemInfo> _menuItems;
        public List<MenuItemInfo> MenuItems
        {
            get => _menuItems;
            set
            {
                _menuItems = value;
                NotifyOfPropertyChange(nameof(MenuItems));
            }
        }

        public LineDrawingModeMenuItemInfo LineDrawingModeMenuItem { get; }

        public LegendVisibilityMenuItemInfo LegendVisibilityMenuItem { get; }

        /// <summary>
        /// These items are created once in the constructor and reused in every MenuItems rebuild,
        /// so their visibility and check state survive the rebuilds.
        /// </summary>
        private readonly MenuItemInfo _undoMenuItem;
        private readonly MenuItemInfo _redoMenuItem;
        private readonly MenuItemInfo _removeAllMenuItem;
        private readonly MenuItemInfo _resetLegendSizeMenuItem;
        private readonly MenuItemInfo _autoScaleMenuItem;
        private readonly MenuItemInfo _robustMenuItem;
        private readonly MenuItemInfo _fullRangeMenuItem;

        /// <summary>
        /// Recreated by each CreateMenuItems call and null before the first one, which is why
        /// RefreshMenuState tests _xAxisMenuItem for null.
        /// </summary>
        private MenuItemInfo _xAxisMenuItem;
        private MenuItemInfo _yAxisMenuItem;
        private DelegateCommand _undoLastDrawnLineCommand;
        private DelegateCommand _redoLastDrawnLineCommand;
        private DelegateCommand _removeAllDrawnLinesCommand;
        public ICommand UndoLastDrawnLineCommand => _undoLastDrawnLineCommand;
        public ICommand RedoLastDrawnLineCommand => _redoLastDrawnLineCommand;
        public ICommand RemoveAllDrawnLinesCommand => _removeAllDrawnLinesCommand;
        public ICommand ResetScaleCommand { get; }
        public ICommand CopyImageCommand { get; }
        public ICommand ToggleLineDrawingModeCommand { get; }
        public ICommand ToggleLegendCommand { get; }
        public event EventHandler ResetScaleRequested;
        public event EventHandler CopyImageRequested;

        /// <summary>
        /// Starts as an empty list so RefreshMenuState can iterate it before any menu has been
        /// built.
        /// </summary>
        private List<MenuItemInfo> _xAxisToolbarItems = new List<MenuItemInfo>();
        public List<MenuItemInfo> XAxisToolbarItems
        {
            get => _xAxisToolbarItems;
            private set
            {
                _xAxisToolbarItems = value;
                NotifyOfPropertyChange(nameof(XAxisToolbarItems));
            }
        }

        private List<MenuItemInfo> _yAxisToolbarItems = new List<MenuItemInfo>();
        public List<MenuItemInfo> YAxisToolbarItems
        {
            get => _yAxisToolbarItems;
            private set
            {
                _yAxisToolbarItems = value;
                NotifyOfPropertyChange(nameof(YAxisToolbarItems));
            }
        }

        public List<MenuItemInfo> AutoScaleToolbarItems { get; }

        private string _xAxisCaption = string.Empty;
        /// <summary>
        /// Set only by RefreshMenuState; the setter notifies only when the text actually changes.
        /// </summary>
        public string XAxisCaption
        {
            get => _xAxisCaption;
            private set
            {
                if (_xAxisCaption != value)
                {
                    _xAxisCaption = value;
                    NotifyOfPropertyChange(nameof(XAxisCaption));
                }
            }
        }

        private string _yAxisCaption = string.Empty;
        public string YAxisCaption
        {
            get => _yAxisCaption;
            private set
            {
                if (_yAxisCaption != value)
                {
                    _yAxisCaption = value;
                    NotifyOfPropertyChange(nameof(YAxisCaption));
                }
            }
        }

        private string _autoScaleCaption = string.Empty;
        public string AutoScaleCaption
        {
            get => _autoScaleCaption;
            private set
            {
                if (_autoScaleCaption != value)
                {
                    _autoScaleCaption = value;
                    NotifyOfPropertyChange(nameof(AutoScaleCaption));
                }
            }
        }

        private bool _hasSelectedSeries;
        /// <summary>
        /// True exactly when PlotConfigurationViewModel has a selected group, as set by
        /// RefreshMenuState.
        /// </summary>
        public bool HasSelectedSeries
        {
            get => _hasSelectedSeries;
            private set
            {
                if (_hasSelectedSeries != value)
                {
                    _hasSelectedSeries = value;
                    NotifyOfPropertyChange(nameof(HasSelectedSeries));
                }
            }
        }

        /// <summary>
        /// The X- and Y-axis pickers are only offered on Steady Analysis graphs.
        /// </summary>
        private bool _isAxisTypeSelectable = true;
        /// <summary>
        /// RefreshMenuState sets this true when the parent's analysis type is Basic, and also when
        /// no parent is available, since the lookup then defaults to Basic.
        /// </summary>
        public bool IsAxisTypeSelectable
        {
            get => _isAxisTypeSelectable;
            private set
            {
                if (_isAxisTypeSelectable != value)
                {
                    _isAxisTypeSelectable = value;
                    NotifyOfPropertyChange(nameof(IsAxisTypeSelectable));
                }
            }
        }

        private DelegateCommand _resetLegendSizeCommand;
        public ICommand ResetLegendSizeCommand => _resetLegendSizeCommand;

        private double _legendWidthFraction;
        /// <summary>
        /// A fraction of 0 means the legend has its default size; a value above 0 counts as
        /// resized. Equal values return early, so no redundant notifications or command refreshes
        /// are raised.
        /// </summary>
        public double LegendWidthFraction
        {
            get => _legendWidthFraction;
            set
            {
                if (_legendWidthFraction == value)
                    return;
                _legendWidthFraction = value;
                NotifyOfPropertyChange(nameof(LegendWidthFraction));
                RaiseLegendSizeState();
            }
        }

        private double _legendHeightFraction;
        public double LegendHeightFraction
        {
            get => _legendHeightFraction;
            set
            {
                if (_legendHeightFraction == value)
                    return;
                _legendHeightFraction = value;
                NotifyOfPropertyChange(nameof(LegendHeightFraction));
                RaiseLegendSizeState();
            }
        }

        /// <summary>
        /// Negative fractions are not counted as resized.
        /// </summary>
        public bool IsLegendResized => LegendWidthFraction > 0 || LegendHeightFraction > 0;

        /// <summary>
        /// Keeps the reset command, its menu-item visibility and the bound flag consistent whenever
        /// either fraction changes.
        /// </summary>
        private void RaiseLegendSizeState()
        {
            _resetLegendSizeCommand?.RaiseCanExecuteChanged();
            _resetLegendSizeMenuItem.IsVisible = IsLegendResized;
            NotifyOfPropertyChange(nameof(IsLegendResized));
        }

        /// <summary>
        /// Setting both fractions to 0 makes IsLegendResized false, which hides the reset item and
        /// disables its command through RaiseLegendSizeState.
        /// </summary>
        private void ResetLegendSize()
        {
            LegendWidthFraction = 0;
            LegendHeightFraction = 0;
        }

        public ICommand SetYAxisDataTypeCommand { get; }
        public ICommand SetXAxisDataTypeCommand { get; }
        public ICommand SetAutoScaleModeCommand { get; }
        public ICommand ShowChartPropertiesDialogCommand { get; }

        /// <summary>
        /// The command is obtained from CommandCache.GetOrCreate keyed by this instance and the
        /// property name, and runs the checked variant of ShowSeriesModal.
        /// </summary>
        public ICommand ShowSeriesModalCommand =>
            CommandCache.GetOrCreate(this, nameof(ShowSeriesModalCommand), _ => ShowSeriesModalWithCheck());

        /// <summary>
        /// True only when the configuration, its group data and at least one element in it all
        /// exist.
        /// </summary>
        public bool HasSeries => PlotConfigurationViewModel?.MeasurementSummaryGroupData?.Any() == true;

        private void ShowSeriesModalWithCheck()
        {
            // With no series, an information dialog is shown and the series modal is not opened.
            if (!HasSeries)
            {
                DialogService dlgService = new DialogService();
                dlgService.ShowInformation("No series", "There needs to be at least one series present.");
                return;
            }
            ShowSeriesModal();
        }

        public List<string> XAxisDataType
        {
            get => _xAxisDataType;
            set
            {
                _xAxisDataType = value;
                NotifyOfPropertyChange(nameof(XAxisDataType));
            }
        }

        public List<string> YAxisDataType
        {
            get => _yAxisDataType;
            set
            {
                _yAxisDataType = value;
                NotifyOfPropertyChange(nameof(YAxisDataType));
            }
        }

        /// <summary>
        /// The argument is not used; the command always opens the chart-properties dialog.
        /// </summary>
        public void ShowChartProperties(string text)
        {
            ChartPropertiesModal();
        }

        /// <summary>
        /// Without a selected group nothing happens. Choosing a Segment option while averaging is
        /// on only shows a notice, with no change, regraph or menu refresh. Otherwise the group's X
        /// type is set, the configuration data is updated, all selected series are regraphed and
        /// the menu checks are refreshed.
        /// </summary>
        public void SetXAxisDataType(string text)
        {
            if (PlotConfigurationViewModel.SelectedGroup == null)
                return;
            if (text.Contains("Segment") && PlotConfigurationViewModel.Parent.AvgType != AverageType.None)
            {
                DialogService dlgService = new DialogService();
                dlgService.ShowInformation("Keep the current X-axis", "INFORMATION: Please turn Average <OFF> to have Segment # as X-axis.");
            }
            else
            {
                // Segment menu keys have their parentheses stripped in BuildAxisOptions, so the
                // group stores the original first "Segment" entry from XAxisDataType rather than
                // the clicked text; if no such entry exists, the group keeps its previous value
                // while PlotConfigurationData still receives the text.
                if (text.Contains("Segment"))
                {
                    string selectedSegment = XAxisDataType?.Where(x => x != null && x.Contains("Segment")).FirstOrDefault();
                    
                    if(selectedSegment != null)
                        PlotConfigurationViewModel.SelectedGroup.XAxisDataType = selectedSegment;
                }
                else
                    PlotConfigurationViewModel.SelectedGroup.XAxisDataType = text;
                
                PlotConfigurationViewModel.PlotConfigurationData.SetXAxisDataType(text);
                PlotConfigurationViewModel.GraphAllSelectedSeries();
                RefreshMenuState();
            }
        }

        /// <summary>
        /// Same flow as the X axis without the segment and averaging rules: store on the group,
        /// update the configuration data, regraph and refresh the checks.
        /// </summary>
        public void SetYAxisDataType(string text)
        {
            if (PlotConfigurationViewModel.SelectedGroup == null)
                return;
            PlotConfigurationViewModel.SelectedGroup.YAxisDataType = text;
            PlotConfigurationViewModel.PlotConfigurationData.SetYAxisDataType(text);
            PlotConfigurationViewModel.GraphAllSelectedSeries();
            RefreshMenuState();
        }

        /// <summary>
        /// After normalizing, only "Full Range" (case-insensitive) selects FullRange, and every
        /// other caption selects Robust. For example "Full range" matches, "Robust (default)"
        /// normalizes to "Robust", and an empty caption normalizes to "Full Range".
        /// </summary>
        public void SetAutoScaleMode(string caption)
        {
            MeasurementSummaryGroupData group = PlotConfigurationViewModel?.SelectedGroup;
            if (group == null)
                return;
            if (string.Equals(NormalizeAutoScaleModeCaption(caption), "Full Range", StringComparison.OrdinalIgnoreCase))
                group.AutoScaleMode = AutoScaleMode.FullRange;
            else
                group.AutoScaleMode = AutoScaleMode.Robust;
            PlotConfigurationViewModel.GraphAllSelectedSeries();
            RefreshMenuState();
        }

        private string _statusMessage;
        /// <summary>
        /// Setting the message also notifies EmptyGraphMessage and HasEmptyGraphMessage, because
        /// both are computed from it.
        /// </summary>
        public string StatusMessage
        {
            get => _statusMessage;
            set
            {
                _statusMessage = value;
                NotifyOfPropertyChange(nameof(StatusMessage));
                NotifyOfPropertyChange(nameof(EmptyGraphMessage));
                NotifyOfPropertyChange(nameof(HasEmptyGraphMessage));
            }
        }

        // The status message is shown on the graph only while nothing is plotted.
        public string EmptyGraphMessage
        {
            get
            {
                // A whitespace-only message, or any plotted point, yields an empty string;
                // otherwise the message is returned trimmed.
                if (string.IsNullOrWhiteSpace(_statusMessage) || HasPlottedPoints())
                    return string.Empty;
                return _statusMessage.Trim();
            }
        }

        public bool HasEmptyGraphMessage => !string.IsNullOrEmpty(EmptyGraphMessage);

        /// <summary>
        /// Only enabled series with at least one value count, so a chart whose series are all
        /// disabled still shows the status message.
        /// </summary>
        private bool HasPlottedPoints()
        {
            return DataSeries != null
                && DataSeries.Any(series => series != null && series.IsEnabled && series.Values != null && series.Values.Any());
        }

        /// <summary>
        /// The rebuild is skipped only when menus already exist and both lists match; MenuItems
        /// being null forces the first call to build.
        /// </summary>
        public void SetXAndYAxisDataTypes(List<string> xTypes, List<string> yTypes)
        {
            if (MenuItems != null && AxisDataTypesEqual(XAxisDataType, xTypes) && AxisDataTypesEqual(YAxisDataType, yTypes))
                return;
            XAxisDataType = xTypes;
            YAxisDataType = yTypes;
            CreateMenuItems();
        }

        /// <summary>
        /// Equal when both refer to the same list (including both being null) or hold the same
        /// strings in the same order by ordinal comparison; one null and one non-null list compare
        /// unequal.
        /// </summary>
        private static bool AxisDataTypesEqual(List<string> current, List<string> incoming)
        {
            if (ReferenceEquals(current, incoming))
                return true;
            return current != null && incoming != null && current.SequenceEqual(incoming, StringComparer.Ordinal);
        }

        /// <summary>
        /// A null Y list falls back to the X list, and a null X list to an empty one. The axis
        /// items are rebuilt each time, while the fixed items keep their identity, and
        /// RefreshMenuState at the end applies checks to the new options.
        /// </summary>
        public void CreateMenuItems()
        {
            List<string> xAxisTypes = XAxisDataType ?? new List<string>();
            List<string> yAxisTypes = YAxisDataType ?? xAxisTypes;
            XAxisToolbarItems = BuildAxisOptions(xAxisTypes, SetXAxisDataTypeCommand, isXAxis: true);
            YAxisToolbarItems = BuildAxisOptions(yAxisTypes, SetYAxisDataTypeCommand, isXAxis: false);
            _xAxisMenuItem = new MenuItemInfo { Caption = "X-axis data type", SubItems = XAxisToolbarItems };
            _yAxisMenuItem = new MenuItemInfo { Caption = "Y-axis data type", SubItems = YAxisToolbarItems };
            // The list order is the order of the context menu.
            MenuItems = new List<MenuItemInfo>
            {
                new MenuItemInfo
                {
                    Caption = "Reset scale",
                    ItemCommand = ResetScaleCommand
                },
                _autoScaleMenuItem,
                new MenuItemInfo
                {
                    Caption = "Copy image of graph",
                    ItemCommand = CopyImageCommand
                },
                LineDrawingModeMenuItem,
                _undoMenuItem,
                _redoMenuItem,
                _removeAllMenuItem,
                _resetLegendSizeMenuItem,
                LegendVisibilityMenuItem,
                new MenuItemInfo
                {
                    Caption = "Graph properties",
                    ItemCommand = ShowChartPropertiesDialogCommand
                },
                _xAxisMenuItem,
                _yAxisMenuItem
            };
            RefreshMenuState();
        }

        /// <summary>
        /// Options follow a fixed preference: entry 2, "Processed Viscosity (mPa-S)", entry 1,
        /// "Shear Stress (Pa)" and entry 0. The X axis then adds entries 5 and 6, "Run #" and
        /// "Sample Name", while the Y axis excludes those four. The remaining list entries follow
        /// in list order. Because duplicates are dropped, an earlier placement wins.
        /// </summary>
        private static List<MenuItemInfo> BuildAxisOptions(IReadOnlyList<string> axisTypes, ICommand command, bool isXAxis)
        {
            List<MenuItemInfo> options = new List<MenuItemInfo>();
            HashSet<string> added = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            // Keys are trimmed and compared case-insensitively after resolving through
            // PlottedAxisKey, so two spellings of the same plotted axis yield one option; empty
            // keys are skipped. The caption defaults to the key's display name.
            void Add(string axisKey, string caption = null)
            {
                axisKey = (axisKey ?? string.Empty).Trim();
                string comparableKey = PlottedAxisKey(axisKey);
                if (string.IsNullOrWhiteSpace(comparableKey) || !added.Add(comparableKey))
                    return;

                options.Add(new MenuItemInfo
                {
                    Caption = caption ?? AxisDisplayNames.ToDisplayName(axisKey),
                    CommandParameter = axisKey,
                    ItemCommand = command,
                    IsCheckable = true
                });
            }

            Add(AxisAt(axisTypes, 2));
            Add("Processed Viscosity (mPa-S)");
            // Only the caption loses "App. "; the key stays unchanged, so selection checks still
            // match the group's stored type.
            Add(AxisAt(axisTypes, 1), AxisDisplayNames.ToDisplayName(AxisAt(axisTypes, 1))?.Replace("App. ", ""));
            Add("Shear Stress (Pa)");
            Add(AxisAt(axisTypes, 0));

            // This set stays empty for the X axis, so the trailing loop excludes nothing there.
            HashSet<string> excludedKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (isXAxis)
            {
                Add(AxisAt(axisTypes, 5));

                string segmentAxis = AxisAt(axisTypes, 6);
                if (!string.IsNullOrWhiteSpace(segmentAxis))
                    Add(segmentAxis.Replace("(", "").Replace(")", "").Trim());

                Add("Run #");
                Add("Sample Name");
            }
            else
            {
                // Exclusion keys go through NormalizeAxisCaptionKey, and the loop compares each
                // list entry normalized the same way.
                excludedKeys.Add(NormalizeAxisCaptionKey(AxisAt(axisTypes, 5)));
                excludedKeys.Add(NormalizeAxisCaptionKey(AxisAt(axisTypes, 6)));
                excludedKeys.Add("Sample Name");
                excludedKeys.Add("Run #");
            }

            // A null list adds nothing further.
            foreach (string axisType in axisTypes ?? new List<string>())
            {
                if (!excludedKeys.Contains(NormalizeAxisCaptionKey(axisType)))
                    Add(axisType);
            }

            return options;
        }

        /// <summary>
        /// Resolving before normalizing makes keys that resolve to the same plotted axis compare
        /// equal in both deduplication and checking.
        /// </summary>
        private static string PlottedAxisKey(string axisKey)
        {
            return NormalizeAxisCaptionKey(PlottedAxis.Resolve(axisKey, false));
        }

        /// <summary>
        /// Re-derives all menu state from the selected group. It also works before CreateMenuItems,
        /// because the toolbar lists are empty and the axis items are null then.
        /// </summary>
        public void RefreshMenuState()
        {
            MeasurementSummaryGroupData group = PlotConfigurationViewModel?.SelectedGroup;

            IsAxisTypeSelectable = (PlotConfigurationViewModel?.Parent?.AnalysisType ?? AnalysisType.Basic) == AnalysisType.Basic;

            // The WRM flag changes only how the caption is resolved, not which option is checked.
            bool isWrmSeries = group?.IsWrmData ?? false;
            XAxisCaption = ApplyAxisChecks(XAxisToolbarItems, _xAxisMenuItem, group?.XAxisDataType, isWrmSeries);
            YAxisCaption = ApplyAxisChecks(YAxisToolbarItems, _yAxisMenuItem, group?.YAxisDataType, isWrmSeries);
            // The two axis items are always created together, so testing one covers both.
            if (_xAxisMenuItem != null)
            {
                _xAxisMenuItem.IsVisible = IsAxisTypeSelectable;
                _yAxisMenuItem.IsVisible = IsAxisTypeSelectable;
            }

            bool hasSelectedSeries = group != null;
            HasSelectedSeries = hasSelectedSeries;
            AutoScaleMode autoScaleMode = SelectedAutoScaleMode;
            // With no selected group both items are unchecked and the caption is empty, even
            // though SelectedAutoScaleMode then reports FullRange.
            _robustMenuItem.SetChecked(hasSelectedSeries && autoScaleMode == AutoScaleMode.Robust);
            _fullRangeMenuItem.SetChecked(hasSelectedSeries && autoScaleMode == AutoScaleMode.FullRange);
            AutoScaleCaption = !hasSelectedSeries
                ? string.Empty
                : autoScaleMode == AutoScaleMode.Robust ? _robustMenuItem.Caption : _fullRangeMenuItem.Caption;
            _autoScaleMenuItem.Hint = AutoScaleCaption;
        }

        /// <summary>
        /// An option is checked when its resolved key equals the resolved current key, ignoring
        /// case; an empty current key checks nothing. The returned caption keeps units, while the
        /// menu hint drops them.
        /// </summary>
        private static string ApplyAxisChecks(List<MenuItemInfo> options, MenuItemInfo axisMenuItem, string currentAxisKey, bool isWrmSeries)
        {
            string selectedAxisKey = PlottedAxisKey(currentAxisKey);
            foreach (MenuItemInfo option in options)
                option.SetChecked(selectedAxisKey.Length > 0 && string.Equals(PlottedAxisKey(option.CommandParameter), selectedAxisKey, StringComparison.OrdinalIgnoreCase));

            string caption = NormalizeAxisCaptionKey(AxisDisplayNames.ToDisplayName(PlottedAxis.Resolve(currentAxisKey, isWrmSeries)));
            if (axisMenuItem != null)
                axisMenuItem.Hint = WithoutUnits(caption);
            return caption;
        }

        /// <summary>
        /// "Shear Stress (Pa)" becomes "Shear Stress". A text with no " (" or no trailing ")", or
        /// one whose " (" is at position 0, is returned unchanged.
        /// </summary>
        private static string WithoutUnits(string displayName)
        {
            int separator = displayName.LastIndexOf(" (", StringComparison.Ordinal);
            return separator > 0 && displayName.EndsWith(")", StringComparison.Ordinal)
                ? displayName.Substring(0, separator)
                : displayName;
        }

        /// <summary>
        /// Out-of-range or null input yields null, which Add turns into an empty key and skips.
        /// </summary>
        private static string AxisAt(IReadOnlyList<string> axisTypes, int index)
        {
            return axisTypes == null || index < 0 || index >= axisTypes.Count ? null : axisTypes[index];
        }

        /// <summary>
        /// "Rate ()" becomes "Rate"; null or whitespace becomes an empty string.
        /// </summary>
        private static string NormalizeAxisCaptionKey(string caption)
        {
            if (string.IsNullOrWhiteSpace(caption))
                return string.Empty;

            return caption.Trim().Replace(" ()", string.Empty).Trim();
        }

        /// <summary>
        /// The modal shares this chart's PlotConfigurationViewModel. ShowDialog blocks until it
        /// closes, and the parent reapplies highlighting only when the modal reports Saved.
        /// </summary>
        public void ShowSeriesModal()
        {
            SeriesModalViewModel seriesModalViewModel = new SeriesModalViewModel();
            seriesModalViewModel.PlotConfigurationViewModel = PlotConfigurationViewModel;
            WindowManager manager = new WindowManager();
            manager.ShowDialog(seriesModalViewModel, null, null);
            if (seriesModalViewModel.Saved)
                PlotConfigurationViewModel.Parent?.ApplyHighlight();
        }

        /// <summary>
        /// Opens the Axis Options modal for the given axis.
        /// </summary>
        /// <param name="axisViewModel">The axis being edited.</param>
        /// <returns>True when the user accepted the modal with OK.</returns>
        public bool ShowAxisModal(AxisViewModel axisViewModel)
        {
            AxisModalViewModel axisModalViewModel = new AxisModalViewModel
            {
                AxisViewModel = axisViewModel,
                // The preview redraws on a snapshot so edits never touch the live chart.
                PreviewChartData = CaptureChartData("Preview", false, true),
                PreviewOtherAxis = (axisViewModel.IsYAxis ? XAxisViewModel : YAxisViewModel).CloneForEdit(),
                PreviewAutoScaleMode = SelectedAutoScaleMode,
                PreviewClampXToZero = ClampsXMinToZero,
                PreviewHasCategoricalXAxis = HasBars,
            };

            // Returns after the dialog closes; what the modal does with the live AxisViewModel on
            // OK is decided inside AxisModalViewModel.
            WindowManager manager = new WindowManager();
            manager.ShowDialog(axisModalViewModel, null, null);
            return axisModalViewModel.IsOKHit;
        }

        /// <summary>
        /// Applies each axis's saved scale of the selected group to its axis view model.
        /// </summary>
        public void ApplySavedAxisScales(AnalysisType analysisType)
        {
            // Each axis receives unresolved settings loaded for the selected group; computing
            // actual ranges against the data is done by ResolveAxisScale.
            var group = PlotConfigurationViewModel?.SelectedGroup;
            XAxisViewModel.ApplyScale(AxisScale.Unresolved(AxisScaleSettings.Load(group, isXAxis: true, analysisType)));
            YAxisViewModel.ApplyScale(AxisScale.Unresolved(AxisScaleSettings.Load(group, isXAxis: false, analysisType)));
        }

        /// <summary>
        /// Resolves the scale of an axis from the saved settings of the selected group.
        /// </summary>
        public AxisScale ResolveAxisScale(bool isXAxis)
            => ResolveAxisScale(AxisScaleSettings.Load(PlotConfigurationViewModel?.SelectedGroup, isXAxis, PlotConfigurationViewModel?.Parent?.AnalysisType ?? default(AnalysisType)), isXAxis);

        /// <summary>
        /// Resolves the scale of an axis from the given settings against the plotted series.
        /// </summary>
        public AxisScale ResolveAxisScale(AxisScaleSettings settings, bool isXAxis)
        {
            bool hasBars = HasBars;

            // Bar charts have no logarithmic axis; their categorical X-axis is left unresolved.
            if (hasBars && settings.IsLogarithmic)
                settings = settings.WithLogarithmic(false);
            if (hasBars && isXAxis)
                return AxisScale.Unresolved(settings);

            // The clamp flag reaches the resolver only for the X axis.
            AxisScale scale = AxisScaleResolver.Resolve(settings, DataSeries, isXAxis, SelectedAutoScaleMode, isXAxis && ClampsXMinToZero);

            // A column's value is its height, so zero has to stay on the value axis.
            if (!hasBars || !scale.HasRange)
                return scale;

            // Collects the finite Y values of enabled series, skipping null points, NaN and
            // infinities. For values 3 to 8, WithZeroBaseline receives min 3 and max 8; with no
            // finite values the resolved scale is returned unchanged.
            List<double> finiteValues = DataSeries?.Where(series => series != null && series.IsEnabled && series.Values != null)
                .SelectMany(series => series.Values)
                .Where(point => point != null && double.IsFinite(point.YValue))
                .Select(point => point.YValue)
                .ToList() ?? new List<double>();
            return finiteValues.Count == 0
                ? scale
                : AxisScaleResolver.WithZeroBaseline(scale, finiteValues.Min(), finiteValues.Max());
        }

        /// <summary>
        /// Only enabled series count, so disabling every bar series switches bar-specific handling
        /// off.
        /// </summary>
        private bool HasBars => DataSeries?.Any(series => series != null && series.IsEnabled && series.IsBar) == true;

        /// <summary>
        /// Persists the Axis Options modal's settings onto the selected group. Unless the user changed the
        /// logarithmic flag, the saved flag is kept.
        /// </summary>
        public bool SaveAxisScale(AxisScaleSettings settings, bool isXAxis, bool logarithmicEdited)
        {
            // Returns false and saves nothing when no group is selected.
            var group = PlotConfigurationViewModel.SelectedGroup;
            if (group == null)
                return false;

            // Two corrections apply when the user did not touch the logarithmic flag: a log flag
            // the group never had is turned off, and a flag that ResolveAxisScale hid for bars is
            // set back on. An explicit edit is saved as given.
            bool savedLogarithmic = isXAxis ? group.IsXScaleLogarithmic : group.IsYScaleLogarithmic;
            if (!logarithmicEdited && settings.IsLogarithmic && !savedLogarithmic)
                settings = settings.WithLogarithmic(false);
            // A bar chart turns the logarithmic flag off for display; the saved flag is restored here.
            else if (!logarithmicEdited && !settings.IsLogarithmic && savedLogarithmic && HasBars)
                settings = settings.WithLogarithmic(true);

            settings.PersistTo(group, isXAxis);
            return true;
        }

        /// <summary>
        /// With no selected group this reports FullRange.
        /// </summary>
        private AutoScaleMode SelectedAutoScaleMode => PlotConfigurationViewModel?.SelectedGroup?.AutoScaleMode ?? AutoScaleMode.FullRange;

        /// <summary>
        /// Decided from the group's X data type together with the current X label.
        /// </summary>
        private bool ClampsXMinToZero => AxisScaleResolver.ClampsMinToZero(
            PlotConfigurationViewModel?.SelectedGroup?.XAxisDataType, XAxisLabel);

        /// <summary>
        /// Opens the Chart Properties modal. Returns true when the user accepted it with OK.
        /// </summary>
        public bool ChartPropertiesModal()
        {
            // The shared instance is shown, so the title it holds afterwards is the one
            // SetDefaultChartTitle reads and compares.
            ChartPropertiesModalViewModel chartPropertiesModalViewModel = ChartPropertiesModalViewModel;
            WindowManager manager = new WindowManager();
            manager.ShowDialog(ChartPropertiesModalViewModel);
            return
                chartPropertiesModalViewModel.IsOKHit;
        }

        public void ShowSlopeLine(bool lineVisible)
        {
            // Only the first slope-of-one series is changed. Writing it back at the same index
            // raises a Replace notification on the collection, so bindings refresh even though the
            // instance is the same.
            for (int i = 0; i < DataSeries.Count; i++)
            {
                if (DataSeries[i].IsSlopeOfOneLine)
                {
                    DataSeries dataCurve = DataSeries[i];
                    dataCurve.IsEnabled = lineVisible;
                    DataSeries[i] = dataCurve;
                    break;
                }
            }
        }

        // Snapshot of the live chart for reports: titles, manual axis ranges and the enabled series' plotted values.
        // Unfitted-model curves are included only on request (the Axis modal preview).
        public ReportChartData CaptureChartData(string slot, bool autoScaled, bool includeUnfittedModelCurves = false)
        {
            // Axis titles fall back from the axis view model's label to the label property and
            // then to an empty string.
            ReportChartData chartData = new ReportChartData
            {
                Slot = slot,
                Title = ChartPropertiesModalViewModel?.TitleContent ?? string.Empty,
                XAxisTitle = XAxisViewModel?.AxisLabel ?? XAxisLabel ?? string.Empty,
                YAxisTitle = YAxisViewModel?.AxisLabel ?? YAxisLabel ?? string.Empty,
                XLogarithmic = XAxisViewModel?.IsGraphScaleLogarithmic ?? false,
                YLogarithmic = YAxisViewModel?.IsGraphScaleLogarithmic ?? false,
                AutoScale = autoScaled,
            };

            // Only a manual axis freezes its range; auto axes stay chart-driven even when autoScaled is false.
            if (!autoScaled)
            {
                if (XAxisViewModel != null && !XAxisViewModel.IsAxisScaleAuto)
                {
                    chartData.XMin = XAxisViewModel.MinValue;
                    chartData.XMax = XAxisViewModel.MaxValue;
                }
                if (YAxisViewModel != null && !YAxisViewModel.IsAxisScaleAuto)
                {
                    chartData.YMin = YAxisViewModel.MinValue;
                    chartData.YMax = YAxisViewModel.MaxValue;
                }
            }

            if (DataSeries == null)
                return chartData;

            // Disabled series, series without values and, unless requested, unfitted model curves
            // are skipped.
            foreach (DataSeries series in DataSeries)
            {
                if (series == null || !series.IsEnabled || series.Values == null)
                    continue;
                if (series.IsUnfittedModelCurve && !includeUnfittedModelCurves)
                    continue;

                ReportChartSeriesData seriesData = new ReportChartSeriesData
                {
                    SeriesName = series.SeriesName ?? string.Empty,
                    ColorArgb = ToArgb(series.Color),
                    MarkerSize = series.MarkerSize,
                    MarkerKind = GetMarkerKindName(series.MarkerModel),
                    LineThickness = series.LineThickness,
                    IsLine = series.IsLine,
                    ShowErrorbar = series.ShowErrorbar,
                    ShowRegressionLine = series.ShowRegressionLine,
                };

                foreach (PlotPoint point in series.Values)
                {
                    // Points with NaN in X or Y are dropped while infinities are kept; a NaN error
                    // value is written as 0.
                    if (point == null || double.IsNaN(point.XValue) || double.IsNaN(point.YValue))
                        continue;
                    seriesData.Points.Add(new ReportChartPointData
                    {
                        X = point.XValue,
                        Y = point.YValue,
                        ErrorValue = double.IsNaN(point.ErrorValue) ? 0 : point.ErrorValue,
                    });
                }

                // A series left with no usable points is omitted from the snapshot.
                if (seriesData.Points.Count > 0)
                    chartData.Series.Add(seriesData);
            }

            return chartData;
        }

        /// <summary>
        /// Snapshot that freezes both axes at the range the axis view models currently hold.
        /// </summary>
        public ReportChartData CaptureChartDataWithVisibleRange(string slot)
        {
            // Capturing as auto-scaled copies no manual ranges; both ranges are then overwritten
            // from the axis view models and the snapshot is marked as not auto-scaled.
            ReportChartData chartData = CaptureChartData(slot, autoScaled: true);
            chartData.AutoScale = false;
            (chartData.XMin, chartData.XMax) = GetVisibleRange(XAxisViewModel);
            (chartData.YMin, chartData.YMax) = GetVisibleRange(YAxisViewModel);
            return chartData;
        }

        /// <summary>
        /// The axis view model's range widened by its side margins; logarithmic axes get no margins.
        /// </summary>
        private static (double? Min, double? Max) GetVisibleRange(AxisViewModel axis)
        {
            // Returns no range for a missing axis, a missing or non-finite bound, or max not above
            // min. With min 0, max 10 and side margins 1 the result is (-1, 11); a negative margin
            // counts as 0.
            if (axis == null || axis.MinValue is not double min || axis.MaxValue is not double max
                || !double.IsFinite(min) || !double.IsFinite(max) || max <= min)
                return (null, null);

            double inset = axis.IsGraphScaleLogarithmic || !double.IsFinite(axis.SideMarginsValue)
                ? 0
                : Math.Max(axis.SideMarginsValue, 0);
            return (axis.MinValue.Value - inset, axis.MaxValue.Value + inset);
        }

        // ARGB packed into an int; a missing brush counts as black.
        private static int ToArgb(SolidColorBrush brush)
        {
            Color color = brush?.Color ?? Colors.Black;
            // Each channel takes 8 bits with alpha highest; opaque black, 0xFF000000, packs to
            // -16777216 because alpha sets the sign bit.
            return (color.A << 24) | (color.R << 16) | (color.G << 8) | color.B;
        }

        // Marker Kind names are the marker type names minus the "Marker2DModel" suffix ("Circle", "Star5", ...).
        private static string GetMarkerKindName(Marker2DModel markerModel)
        {
            if (markerModel == null)
                return string.Empty;
            // A type name without the suffix is returned as is; a null model gives an empty
            // string.
            string typeName = markerModel.GetType().Name;
            const string suffix = "Marker2DModel";
            return typeName.EndsWith(suffix, StringComparison.Ordinal) ? typeName.Substring(0, typeName.Length - suffix.Length) : typeName;
        }

        // Strips any parenthesized detail from the caption; an empty caption means "Full Range".
        private static string NormalizeAutoScaleModeCaption(string caption)
        {
            if (string.IsNullOrWhiteSpace(caption))
                return "Full Range";
            // "Robust (default)" becomes "Robust"; a caption without "(" is only trimmed.
            return caption.Split('(')[0].Trim();
        }

    }
}
