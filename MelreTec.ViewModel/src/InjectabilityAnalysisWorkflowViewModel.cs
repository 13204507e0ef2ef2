/*
 * Keeps the injection settings editor in step with the focused summary group row, audits user
 * edits to six input settings, and builds the chart series for that row. SetFocusedRow loads a
 * row's stored settings into the editor and may have ProcessWorkflowViewModel build its graph.
 * CompleteFocusedRowRefresh then takes the audit baseline and writes the editor's inputs and
 * calculated outputs back onto the row. While a load is pending, auditing is suppressed, so loaded
 * values are not logged as edits. Commit events log changes against the baseline, and plot
 * configuration events recalculate and save.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Caliburn.Micro;
using CommonServiceLocator;
using DevExpress.Xpf.Charts;
using MelreTec.Events;
using MelreTec.Model;
using MelreTec.Repositories;
using MelreTec.Services;

namespace MelreTec.ViewModel
{
	public class InjectabilityAnalysisWorkflowViewModel : WorkflowViewModelBase, IHandle<InjectionPlotConfigurationEvent>, IHandle<InjectionSettingsCommittedEvent>
	{
		IEventAggregator _eventAggregator;
		IAuditRepository _auditRepository;
		private MeasurementSummaryGroupData _focusedRow = null;
		/// <summary>
		/// Audit baseline: the six input values as they were at the last load or last audit of the
		/// focused row. It stays null until the first CompleteFocusedRowRefresh.
		/// </summary>
		private InjectionSettings _auditedSettings = null;
		/// <summary>
		/// True from selecting a non-null row until CompleteFocusedRowRefresh runs. While true,
		/// AuditCommittedChanges logs nothing and PrepareFocusedRowGraph recalculates.
		/// </summary>
		private bool _focusedRowRefreshPending;
		private bool _showViscosityOnYAxis = false;

		/// <summary>
		/// Subscribes to the aggregator so the two Handle methods receive their events.
		/// </summary>
		public InjectabilityAnalysisWorkflowViewModel(IEventAggregator eventAggregator, InjectionSettingsViewModel injectionSettingsViewModel, SummaryDataGridViewModel summaryDataGridViewModel)
		{
			_eventAggregator = eventAggregator;
			_eventAggregator.Subscribe(this);
			_auditRepository = ServiceLocator.Current.GetInstance<IAuditRepository>();
			InjectionSettingsViewModel = injectionSettingsViewModel;
			CurrentSummaryDataGridViewModel = summaryDataGridViewModel;
		}

		public ProcessWorkflowViewModel ProcessWorkflowViewModel { get; set; }
		public SummaryDataGridViewModel CurrentSummaryDataGridViewModel { get; set; }
		public InjectionSettingsViewModel InjectionSettingsViewModel { get; set; }
		public MeasurementSummaryGroupData FocusedRow
		{
			get => _focusedRow;
			// The property setter always rebuilds the graph at once. Callers that draw later use
			// SetFocusedRow(value, false) and call CompleteFocusedRowRefresh afterwards.
			set => SetFocusedRow(value, refreshGraph: true);
		}

		/// <summary>
		/// Auditing runs first, while FocusedRow still names the previous row. This way edits made
		/// on that row are logged before LoadSettings overwrites the editor. Passing null clears
		/// the pending flag and leaves the editor as it is.
		/// </summary>
		public void SetFocusedRow(MeasurementSummaryGroupData value, bool refreshGraph)
		{
			AuditCommittedChanges();
			_focusedRow = value;
			_focusedRowRefreshPending = value != null;
			if (value == null)
				return;
			LoadSettings(value);
			InjectionSettingsViewModel.SetGroupRows(value);
			if (refreshGraph)
			{
				ConstructGraph(value);
				CompleteFocusedRowRefresh();
			}
		}

		/// <summary>
		/// Does nothing unless a row load is pending. The snapshot becomes the new audit baseline,
		/// and the editor's values, including calculated outputs, are saved onto the row.
		/// </summary>
		public void CompleteFocusedRowRefresh()
		{
			if (FocusedRow == null || !_focusedRowRefreshPending)
				return;
			_auditedSettings = SnapshotInputs();
			SaveSettings(FocusedRow);
			_focusedRowRefreshPending = false;
		}

		public void SetInjectionSettingValues(Collection<PlotPoint> plotPoints)
		{
			InjectionSettingsViewModel.InjectionSettings.Values = new ObservableCollection<PlotPoint>(plotPoints);
		}

		/// <summary>
		/// Points for any group other than the focused row are ignored, so they never replace the
		/// editor's values. Calculations are rerun only during a pending load.
		/// </summary>
		public void PrepareFocusedRowGraph(MeasurementSummaryGroupData group, Collection<PlotPoint> plotPoints)
		{
			if (group != FocusedRow)
				return;
			SetInjectionSettingValues(plotPoints);
			if (_focusedRowRefreshPending)
				InjectionSettingsViewModel.UpdateCalculations(true);
		}

		private void LoadSettings(MeasurementSummaryGroupData row)
		{
			InjectionSettingsViewModel.InjectionSettings.Copy(row.InjectionSettings);
		}

		/// <summary>
		/// Copies only the six inputs into a new object, so later edits in the editor do not change
		/// the baseline. Calculated outputs are never compared or audited.
		/// </summary>
		private InjectionSettings SnapshotInputs()
		{
			var current = InjectionSettingsViewModel.InjectionSettings;
			return new InjectionSettings
			{
				NeedleLength = current.NeedleLength,
				NeedleID = current.NeedleID,
				BarrelID = current.BarrelID,
				LoadedVolume = current.LoadedVolume,
				InjectionRate = current.InjectionRate,
				InjectionShearRate = current.InjectionShearRate
			};
		}

		private void AuditCommittedChanges()
		{
			// Nothing is logged when no row is focused, no baseline exists yet, or a load is still
			// pending.
			if (FocusedRow == null || _auditedSettings == null || _focusedRowRefreshPending)
				return;
			var previous = _auditedSettings;
			var current = SnapshotInputs();
			// Each changed input adds one audit event under the current user name. For example, if
			// only NeedleLength goes from 12 to 13, one NeedleLengthChanged event is written.
			if (previous.NeedleLength != current.NeedleLength)
				_auditRepository.AddAuditEvent("NeedleLengthChanged", Environment.UserName, $"Needle length set to {current.NeedleLength}");
			if (previous.NeedleID != current.NeedleID)
				_auditRepository.AddAuditEvent("NeedleIDChanged", Environment.UserName, $"NeedleID set to {current.NeedleID}");
			if (previous.BarrelID != current.BarrelID)
				_auditRepository.AddAuditEvent("BarrelIDChanged", Environment.UserName, $"BarrelID set to {current.BarrelID}");
			if (previous.LoadedVolume != current.LoadedVolume)
				_auditRepository.AddAuditEvent("LoadedVolumeChanged", Environment.UserName, $"Loaded volume set to {current.LoadedVolume}");
			if (previous.InjectionRate != current.InjectionRate)
				_auditRepository.AddAuditEvent("InjectionRateChanged", Environment.UserName, $"Injection Rate set to {current.InjectionRate}");
			if (previous.InjectionShearRate != current.InjectionShearRate)
				_auditRepository.AddAuditEvent("InjectionShearRateChanged", Environment.UserName, $"Injection shear rate set to {current.InjectionShearRate}");
			// Moving the baseline forward keeps the same change from being logged again by the
			// next commit or row switch.
			_auditedSettings = current;
		}

		/// <summary>
		/// Writes the editor's inputs, and its calculator outputs as display strings, onto the
		/// row's own settings object. The plotted Values are not copied.
		/// </summary>
		private void SaveSettings(MeasurementSummaryGroupData row)
		{
			row.InjectionSettings.NeedleLength = InjectionSettingsViewModel.InjectionSettings.NeedleLength;
			row.InjectionSettings.NeedleID = InjectionSettingsViewModel.InjectionSettings.NeedleID;
			row.InjectionSettings.BarrelID = InjectionSettingsViewModel.InjectionSettings.BarrelID;
			row.InjectionSettings.LoadedVolume = InjectionSettingsViewModel.InjectionSettings.LoadedVolume;
			row.InjectionSettings.InjectionRate = InjectionSettingsViewModel.InjectionSettings.InjectionRate;
			row.InjectionSettings.InjectionShearRate = InjectionSettingsViewModel.InjectionSettings.InjectionShearRate;

			//outputs from the calculator
			row.InjectionSettings.NonNewtonianInjectionForce = InjectionSettingsViewModel.NonNewtonianString;
			row.InjectionSettings.PlateauViscosity = InjectionSettingsViewModel.PlateauViscosityString;
			row.InjectionSettings.NewtonianInjectionForce = InjectionSettingsViewModel.NewtonianString;
			row.InjectionSettings.SampleBehavior = InjectionSettingsViewModel.SampleBehavior;
			row.InjectionSettings.OnSetShearRate = InjectionSettingsViewModel.OnSetShearRateString;
			row.InjectionSettings.PowerLawIndex = InjectionSettingsViewModel.PowerLawIndexString;
			row.InjectionSettings.Offset = InjectionSettingsViewModel.ChipOffsetString;
			row.InjectionSettings.ClusterSize = InjectionSettingsViewModel.ClusterSizeDisplayValue;
			row.InjectionSettings.InjectionTime = InjectionSettingsViewModel.InjectionTimeString;
			row.InjectionSettings.Notes = InjectionSettingsViewModel.ReportNotes;
		}

		/// <summary>
		/// With no focused row it only recalculates. Otherwise it rebuilds the graph, recalculates
		/// using the event's InjectionRateChanged flag, and then saves so the row holds the new
		/// outputs. It does not audit; that happens only on the committed event.
		/// </summary>
		public void Handle(InjectionPlotConfigurationEvent message)
		{
			if (FocusedRow == null)
			{
				InjectionSettingsViewModel.UpdateCalculations(message.InjectionRateChanged);
				return;
			}

			ConstructGraph(FocusedRow);
			InjectionSettingsViewModel.UpdateCalculations(message.InjectionRateChanged);
			SaveSettings(FocusedRow);
		}

		public void Handle(InjectionSettingsCommittedEvent message)
		{
			AuditCommittedChanges();
		}

		/// <summary>
		/// Builds a plot request for this single row and hands it to ProcessWorkflowViewModel,
		/// which must be assigned before any row is focused or a plot event arrives.
		/// </summary>
		private void ConstructGraph(MeasurementSummaryGroupData row)
		{
			var processWorkflow = ProcessWorkflowViewModel;
			var plotEvent = new PlotConfigurationEvent()
			{
				PlotSelectedGroup = true,
				MeasurementSummaryData = CurrentSummaryDataGridViewModel.MeasurementSummaryData,
				MeasurementSummaryGroupData = new ObservableCollection<MeasurementSummaryGroupData>() { row }
			};
			processWorkflow.ConstructGraphIF(plotEvent);
		}

		public bool ShowViscosityOnYAxis
		{
			get => _showViscosityOnYAxis;
			// The graph is rebuilt only on a real change, because both the Y values and which
			// reference line is produced depend on this flag.
			set
			{
				if (_showViscosityOnYAxis != value)
				{
					_showViscosityOnYAxis = value;
					NotifyOfPropertyChange(() => ShowViscosityOnYAxis);
					UpdateGraph();
				}
			}
		}

		/// <summary>
		/// Same request as ConstructGraph, but for FocusedRow; does nothing when no row is focused.
		/// </summary>
		public void UpdateGraph()
		{
			if (FocusedRow == null)
			{
				return;
			}

			var processWorkflow = ProcessWorkflowViewModel;
			var plotEvent = new PlotConfigurationEvent()
			{
				MeasurementSummaryData = CurrentSummaryDataGridViewModel.MeasurementSummaryData,
				MeasurementSummaryGroupData = new ObservableCollection<MeasurementSummaryGroupData>() { FocusedRow },
				PlotSelectedGroup = true
			};
			processWorkflow.ConstructGraphIF(plotEvent);
		}

		#region// GRAPH RELATED CODE

		/// <summary>
		/// Returns null for a null group or for null or empty data. If no records match the group's
		/// row ids, it returns an empty collection instead. Matching records are sorted by
		/// ascending shear rate, so the first and last points are the lowest and highest shear
		/// rate, which the reference line methods rely on.
		/// </summary>
		public Collection<PlotPoint> GeneratePlotPointsFromData(MeasurementSummaryGroupData group, List<MeasurementSummaryData> data)
		{
			if (group == null || data == null || data.Count == 0)
				return null;

			var rowIds = group.RowIdSet();

			var ordered = data
				.Where(d => rowIds.Contains(d.RowId))
				.OrderBy(d => d.ShearRate_1_S)
				.ToList();

			var plotPoints = new Collection<PlotPoint>();

			foreach (MeasurementSummaryData item in ordered)
			{
				double x = item.ShearRate_1_S;
				// Shear stress is viscosity times shear rate divided by 1000, rounded to 2 places.
				// For example, 50 mPa·s at 2000 1/s gives 100.
				double y = Math.Round(item.Viscosity_mPa_S * item.ShearRate_1_S / 1000, 2);
				double viscosity = item.Viscosity_mPa_S;
				string chipID = item.ChipID;
				double RSquareSlope = item.RSquareSlopFit;
				double errorValue;
				switch (group.ErrorBarType)
				{
					case ErrorBarType.STDV:
						errorValue = item.StandardDeviation;
						break;
					case ErrorBarType.Range:
						// Half the range is used so the error bar spans the full range around the
						// point.
						errorValue = item.Range / 2;
						break;
					default:
						errorValue = 0; // should never happen because we are only using 2 error bar types
						break;
				}

				//Convert error bar values to Tao_W from Viscosity_mPa_S
				if (!ShowViscosityOnYAxis)
				{
					// Error values are recorded in viscosity units and are scaled the same way as
					// the Y value. For example, a standard deviation of 2 at 2000 1/s becomes 4.
					errorValue *= item.ShearRate_1_S / 1000;
				}
				// Viscosity and ShearStress are both stored whichever is plotted; only YValue
				// follows the axis choice.
				plotPoints.Add(new PlotPoint()
				{
					XValue = x,
					YValue = ShowViscosityOnYAxis ? viscosity : y,
					Viscosity = viscosity,
					ShearRate = x,
					ShearStress = y,
					ChipID = chipID,
					RSquareSlopFit = RSquareSlope,
					ErrorValue = errorValue
				});
			}

			return plotPoints;
		}

		public DataSeries CreatePlateauLineDataSeries(MeasurementSummaryGroupData group, Collection<PlotPoint> plotPoints)
		{
			// A plateau line is produced only on the viscosity axis, with at least two points and
			// a positive calculated plateau viscosity.
			if (plotPoints == null || plotPoints.Count <= 1 ||
				!ShowViscosityOnYAxis
				|| this.InjectionSettingsViewModel.PlateauViscosity <= 0)
				return null;

			// Because the points are sorted, this line is a dashed horizontal line at the plateau
			// viscosity across the full measured shear rate span.
			double XValue1 = plotPoints[0].ShearRate;
			double XValue2 = plotPoints[plotPoints.Count - 1].ShearRate;

			var YValue = this.InjectionSettingsViewModel.PlateauViscosity;


			var plotPts1 = new Collection<PlotPoint>()
			{
				new PlotPoint() { XValue = XValue1, YValue = YValue },
				new PlotPoint() { XValue = XValue2, YValue = YValue },
			};

			var dataSeries = new DataSeries()
			{
				SeriesName = "Plateau Viscosity",
				OwnerSeriesId = group.SeriesId,
				Values = plotPts1,
				Color = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.DarkGray),
				IsEnabled = true,
				LineType = System.Windows.Media.DashStyles.Dash,
				MarkerModel = null,
				MarkerSize = 0,
				LineThickness = group.LineThickness,
				DashStyle = System.Windows.Media.DashStyles.Dash,
				IsLine = true,
				ShowErrorbar = false,
				ShowRegressionLine = false
			};

			return dataSeries;
		}

		/// <summary>
		/// Returns null for fewer than two points or when the viscosity axis is shown.
		/// </summary>
		public DataSeries CreateIdealSlopeLineDataSeries(MeasurementSummaryGroupData group, Collection<PlotPoint> plotPoints)
		{
			if (plotPoints == null || plotPoints.Count <= 1)
				return null;

			// Ideal slope line only makes sense when Y axis is Tao_W (ShowViscosityOnYAxis is false).
			if (ShowViscosityOnYAxis)
				return null;

			double XValue1 = plotPoints[0].ShearRate;
			double YValue1 = ShowViscosityOnYAxis ? plotPoints[0].Viscosity : plotPoints[0].ShearStress;
			double XValue2 = plotPoints[plotPoints.Count - 1].ShearRate;
			// A non-positive first shear rate would make the ratio below undefined or flip its
			// sign, so no line is drawn.
			if (XValue1 <= 0)
				return null;

			// The line starts at the first point and keeps Y proportional to X. For example, a
			// first point (100, 5) and a last X of 1000 give Y2 = 50.
			var YValue2 = YValue1 * (XValue2 / XValue1);
			YValue2 = Math.Round(YValue2, 2);

			var plotPts1 = new Collection<PlotPoint>()
			{
				new PlotPoint() { XValue = XValue1, YValue = YValue1 },
				new PlotPoint() { XValue = XValue2, YValue = YValue2 },
			};

			var dataSeries = new DataSeries()
			{
				SeriesName = "Slope of 1",
				OwnerSeriesId = group.SeriesId,
				IsSlopeOfOneLine = true,
				Values = plotPts1,
				Color = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.LightGray),
				IsEnabled = true,
				LineType = System.Windows.Media.DashStyles.Solid,
				MarkerModel = null,
				MarkerSize = 0,
				LineThickness = group.LineThickness,
				DashStyle = System.Windows.Media.DashStyles.Solid,
				IsLine = true,
				ShowErrorbar = false,
				ShowRegressionLine = false
			};

			return dataSeries;
		}

		/// <summary>
		/// Copies the points into a new collection, so the series does not share the caller's
		/// collection. Styling comes from the group, and error bars are turned on.
		/// </summary>
		public DataSeries CreateGraphPointsDataSeries(MeasurementSummaryGroupData group, Collection<PlotPoint> plotPoints)
		{
			if (group == null || plotPoints == null)
				return null;

			var dataSeries = new DataSeries()
			{
				SeriesName = group.GroupName,
				OwnerSeriesId = group.SeriesId,
				Values = new Collection<PlotPoint>(plotPoints),
				Color = new System.Windows.Media.SolidColorBrush(group.Color),
				IsEnabled = true,
				LineType = group.GetLineType(),
				MarkerModel = group.MarkerModel,
				MarkerSize = 10,
				LineThickness = group.LineThickness,
				DashStyle = group.DashStyle,
				IsLine = group.IsLine,
				ShowErrorbar = true,
				ShowRegressionLine = false
			};
			return dataSeries;
		}
		#endregion

		public override void Activate()
		{
		}
	}
}
