namespace MelreTec.ViewModel;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using Caliburn.Micro;
using CommonServiceLocator;
using Event;
using Model;
using Repositories;

/// <summary>
/// The run table of an intrinsic viscosity series, with one editable
/// Concentration (mg/mL) cell per run. It reads and writes the parent
/// series' second-column concentration parameters, the same per-run values
/// the analysis parameters modal edits. Committing republishes the
/// parameters with the modal's own event. The pane also reports whether the
/// concentrations are ready for the fit.
/// </summary>
public class IvConcentrationsViewModel : PropertyChangedBase
{
  private readonly MeasurementSummaryGroupData _ivSeries;
  private readonly ProcessWorkflowViewModel _processWorkflowViewModel;
  private readonly IEventAggregator _eventAggregator;
  private readonly IAuditRepository _auditRepository;

  public IReadOnlyList<IvConcentrationRow> Rows { get; private set; } = new List<IvConcentrationRow>();

  public IvConcentrationsViewModel(MeasurementSummaryGroupData ivSeries,
                                   ProcessWorkflowViewModel processWorkflowViewModel)
  {
    _ivSeries = ivSeries ?? throw new System.ArgumentNullException(nameof(ivSeries));
    _processWorkflowViewModel = processWorkflowViewModel ?? throw new System.ArgumentNullException(nameof(processWorkflowViewModel));
    // Resolved from the locator at construction, so it must be configured before this view-model
    // is created.
    _eventAggregator = ServiceLocator.Current.GetInstance<IEventAggregator>();
    _auditRepository = ServiceLocator.Current.GetInstance<IAuditRepository>();
    Reload();
  }

  /// <summary>The series that owns the data — the parent for a derived source.</summary>
  public MeasurementSummaryGroupData ParentSeries { get; private set; }

  /// <summary>True when the series has a parent or is a reference series.</summary>
  public bool CanShowConcentrations => ParentSeries != null || _ivSeries.IsReference;

  public bool IsReadOnly { get; private set; }

  /// <summary>
  /// Where the concentrations are stored; null when the series is not a
  /// reference series and has no parent.
  /// </summary>
  public string StorageNote => _ivSeries.IsReference
                               ? "Saved with this reference series."
                               : ParentSeries == null
                                 ? null
                                 : $"Stored per run on {ParentSeries.GroupName}, so its Concentration axis uses the same values.";

  /// <summary>Ready, incomplete or invalid entry.</summary>
  public IvConcentrationsStatusKind StatusKind { get; private set; }

  public bool IsReady => StatusKind == IvConcentrationsStatusKind.Ready;

  public string StatusText { get; private set; }

  public ICommand AllParametersClicked => CommandCache.GetOrCreate(this, nameof(AllParametersClicked), _ => OpenAllParameters());

  /// <summary>
  /// Commits every row's pending text. True when all entries were committed;
  /// false when an entry was invalid — that row shows its committed value
  /// again and the pane shows the error.
  /// </summary>
  public bool CommitPending() => Rows.All(row => row.Commit());

  private void Reload()
  {
    var all = _processWorkflowViewModel.PlotConfigurationViewModel.MeasurementSummaryGroupData;
    ParentSeries = SeriesFamily.ParentOf(all, _ivSeries);
    // A reference series keeps its own concentrations, so the pane never edits them. Without a
    // parent, or when the parent cannot derive series, there is nowhere to store edits.
    IsReadOnly = _ivSeries.IsReference || ParentSeries == null || !ParentSeries.CanDeriveSeries;
    Rows = IvConcentrationTable.RunConcentrations(_ivSeries, ParentSeries)
                               .Select(entry => new IvConcentrationRow(this, entry.Run.JobID, entry.Run.RunID, entry.Run.SampleName, entry.Concentration))
                               .ToList();
    UpdateStatus();
    Refresh();
  }

  /// <summary>
  /// Validate and store one edit; false when the entry was invalid — the row
  /// has been refreshed to its committed value and the pane shows the error.
  /// Committing is audited and republishes the parameters.
  /// </summary>
  internal bool CommitConcentration(IvConcentrationRow row)
  {
    // Blank or whitespace-only text becomes null, which clears the run's concentration. Trimming
    // means " 1.5" matches a committed "1.5". The comparison is on text, so "1.50" against "1.5"
    // still counts as a change.
    string typed = string.IsNullOrWhiteSpace(row.Concentration) ? null : row.Concentration.Trim();
    // A read-only pane or unchanged text only resets the cell's text and the status, which clears
    // an earlier invalid entry, and counts as success. Nothing is audited or published.
    if (IsReadOnly || typed == row.CommittedConcentration)
    {
      row.ShowCommitted();
      UpdateStatus();
      return true;
    }
    // A cleared entry (null) skips validation, so removing a value is always accepted.
    if (typed != null && !TryValidateConcentration(typed, out string problem))
    {
      SetStatus(IvConcentrationsStatusKind.InvalidEntry, $"{row.RunLabel}: {problem}");
      row.ShowCommitted();
      return false;
    }

    // ParentSeries is non-null here, because IsReadOnly is true whenever it is null.
    var parent = ParentSeries;
    var parameters = parent.AnalysisParameters;
    // With fewer than two rows there are no header rows. Row 0 holds the column names, row 1 the
    // units, and runs start at index 2. The list is rebuilt with one row per distinct run of the
    // parent.
    if (parameters == null || parameters.Count < 2)
    {
      parameters = EnterParametersModalViewModel.CreateHeaderRows();
      foreach (var run in IvConcentrationTable.DistinctRuns(parent))
      {
        parameters.Add(EnterParametersModalViewModel.CreateRunRow(run.SampleName, run.RunID, run.JobID));
      }
    }
    // A run with no parameter row of its own gets one appended, so the edit is never lost.
    var parameter = IvConcentrationTable.FindRunParameter(parameters, row.JobID, row.RunID);
    if (parameter == null)
    {
      parameter = EnterParametersModalViewModel.CreateRunRow(row.SampleName, row.RunID, row.JobID);
      parameters.Add(parameter);
    }
    var previous = parameter.SecondColumn;
    parameter.SecondColumn = typed;
    // The second column's name and unit are set on every commit, which labels a freshly built list
    // too.
    parameters[0].SecondColumn = "Concentration";
    parameters[1].SecondColumn = "mg/mL";
    EnterParametersModalViewModel.ClearHeadersOfEmptyColumns(parameters);
    // The list is assigned back, which matters when it was rebuilt above.
    parent.AnalysisParameters = parameters;

    // Whether an intrinsic series may be derived is recomputed from the whole updated list.
    parent.ModelFittingData.AllowIntrinsicSeries =
      CreateNewSeriesModalViewModel.IsDataGoodForCreatingIVSeries(parameters, out _);
    // For example, a previous null and a typed "1.5" record "…: Concentration: null → 1.5 mg/mL".
    _auditRepository.AddAuditEvent("ParametersUpdated", System.Environment.UserName,
                                   "Updated analysis parameters",
                                   $"{parameter.FirstColumn}: Concentration: {previous ?? "null"} → {typed ?? "null"} mg/mL");
    // The committed value is stored before UpdateStatus, which reads only committed values.
    // Publishing comes last, so listeners see the final parameters.
    row.SetCommitted(typed);
    UpdateStatus();
    _eventAggregator.PublishOnUIThread(new AnalysisParameterEvent { AnalysisParameters = parameters });
    _processWorkflowViewModel.PlotConfigurationViewModel.RefreshSeriesSummaries();
    return true;
  }

  /// <summary>Open the complete parameters modal for the series' own runs.</summary>
  private void OpenAllParameters()
  {
    if (IsReadOnly)
    {
      return;
    }

    _auditRepository.AddAuditEvent("EditParamsClicked", System.Environment.UserName,
                                   "User clicked the edit parameters button", null);
    _processWorkflowViewModel.ShowParametersModal(false);
    // Rows are rebuilt from whatever the modal stored, so any uncommitted cell text is dropped.
    Reload();
  }

  private void UpdateStatus()
  {
    var concentrations = Rows.Select(r => r.CommittedConcentration).ToList();
    if (IvConcentrationTable.ReadyConcentrations(concentrations, out var reason) is { } ready)
    {
      // Zeros are solvent or blank runs and are not counted. For example, 0, 1.0 and 1.00005 give
      // one distinct value, so the status is "Single-point ready".
      SetStatus(IvConcentrationsStatusKind.Ready,
                IvConcentrationTable.CountDistinctNonZero(ready) == 1
                  ? "Single-point ready"
                  : "Huggins & Kraemer ready");
    }
    else
    {
      SetStatus(IvConcentrationsStatusKind.Incomplete, reason);
    }
  }

  private void SetStatus(IvConcentrationsStatusKind kind, string text)
  {
    StatusKind = kind;
    StatusText = text;
    NotifyOfPropertyChange(nameof(StatusKind));
    NotifyOfPropertyChange(nameof(IsReady));
    NotifyOfPropertyChange(nameof(StatusText));
  }

  private static bool TryValidateConcentration(string text, out string problem)
  {
    problem = null;
    // Parses with the current culture, the same as double.Parse in ReadyConcentrations and
    // IsSolvent.
    if (!double.TryParse(text, out var value))
    {
      problem = $"\"{text}\" is not a number.";
    }
    else if (!double.IsFinite(value))
    {
      problem = "enter a finite number.";
    }
    else if (value < 0)
    {
      problem = "a concentration cannot be negative.";
    }
    return problem == null;
  }
}

/// <summary>
/// One run's concentration cell. Edits are committed through the owning
/// view-model, which stores them in the parent series' analysis parameters.
/// </summary>
public class IvConcentrationRow : PropertyChangedBase
{
  private readonly IvConcentrationsViewModel _owner;

  internal IvConcentrationRow(IvConcentrationsViewModel owner, string jobId, int runId, string sampleName, string concentration)
  {
    _owner = owner;
    JobID = jobId;
    RunID = runId;
    SampleName = sampleName;
    CommittedConcentration = concentration;
    Concentration = concentration;
  }

  public string JobID { get; }

  public int RunID { get; }

  public string SampleName { get; }

  public bool IsReadOnly => _owner.IsReadOnly;

  /// <summary>"Run N · Job X" — the run identity.</summary>
  public string RunLabel => $"Run {RunID} · Job {JobID}";

  /// <summary>The cell's accessible name.</summary>
  public string AutomationName => $"Run {RunID}, Job {JobID} concentration";

  /// <summary>The cell's live text.</summary>
  public string Concentration { get; set; }

  /// <summary>The stored value.</summary>
  public string CommittedConcentration { get; private set; }

  /// <summary>True when the committed concentration is zero (a solvent/blank run).</summary>
  public bool IsSolvent
  {
    // Reads the committed value, not the live text, so typing alone never changes it.
    get => double.TryParse(CommittedConcentration, out var value) && value == 0;
  }

  /// <summary>Commits the cell's text through the owner.</summary>
  public bool Commit() => _owner.CommitConcentration(this);

  internal void SetCommitted(string value)
  {
    CommittedConcentration = value;
    ShowCommitted();
    // ShowCommitted raises the Concentration notification; IsSolvent needs its own.
    NotifyOfPropertyChange(nameof(IsSolvent));
  }

  internal void ShowCommitted()
  {
    // The Concentration setter raises no notification, so the reset is announced here.
    Concentration = CommittedConcentration;
    NotifyOfPropertyChange(nameof(Concentration));
  }
}

/// <summary>
/// The pane's data: a derived series' concentrations are the parent's
/// stored analysis parameters, found by Job/Run identity; reference series
/// carry Concentration themselves. Readiness uses
/// CreateNewSeriesModalViewModel.IsDataGoodForCreatingIVSeries.
/// </summary>
internal static class IvConcentrationTable
{
  /// <summary>
  /// In mg/mL. This is the limit both for treating a value as zero and for treating two values as
  /// equal.
  /// </summary>
  public const double ConcentrationTolerance = 0.0001;

  /// <summary>The series' rows, one per run, ordered by run.</summary>
  public static List<GroupReference> DistinctRuns(MeasurementSummaryGroupData series) =>
    (series.Rows ?? Enumerable.Empty<GroupReference>())
    .GroupBy(r => (r.JobID, r.RunID))
    .Select(g => g.First())
    .OrderBy(r => r.RunID)
    .ToList();

  /// <summary>The "Run N - Job X" parameter row, when the parent has one.</summary>
  public static AnalysisParameters FindRunParameter(List<AnalysisParameters> parameters, string jobId, int runId)
  {
    if (parameters == null)
    {
      return null;
    }

    // A run row may start with the sample name, so the run is matched at the
    // end of the text.
    var suffix = $"Run {runId} - Job {jobId}";
    // Skip(2) passes over the name and unit header rows. The first matching row wins.
    return parameters.Skip(2).FirstOrDefault(p => p.FirstColumn != null && p.FirstColumn.EndsWith(suffix, StringComparison.Ordinal));
  }

  /// <summary>One (run, committed text) pair per unique run of the series.</summary>
  public static List<(GroupReference Run, string Concentration)> RunConcentrations(
    MeasurementSummaryGroupData ivSeries, MeasurementSummaryGroupData parent)
  {
    // Without a parent there are no parameters, so every run of a non-reference series reads as
    // null.
    var parameters = parent?.AnalysisParameters;
    return DistinctRuns(ivSeries)
           .Select(run => (run, ivSeries.IsReference
                                 ? run.Concentration.ToString()
                                 : FindRunParameter(parameters, run.JobID, run.RunID)?.SecondColumn))
           .ToList();
  }

  /// <summary>
  /// The parsed concentrations when every run has one and they are good for
  /// an intrinsic viscosity series; otherwise null, with the reason.
  /// </summary>
  public static List<double> ReadyConcentrations(IReadOnlyCollection<string> concentrations, out string reason)
  {
    // An empty table or any missing value is reported before the shared validator runs.
    if (concentrations.Count == 0 || concentrations.Any(string.IsNullOrWhiteSpace))
    {
      reason = "Needs concentrations";
      return null;
    }
    if (!CreateNewSeriesModalViewModel.IsDataGoodForCreatingIVSeries(concentrations, out reason))
    {
      return null;
    }
    return concentrations.Select(c => double.Parse(c)).ToList();
  }

  /// <summary>Whether the series' concentrations are ready.</summary>
  public static bool IsReady(MeasurementSummaryGroupData ivSeries, MeasurementSummaryGroupData parent, out string reason) =>
    ReadyConcentrations(RunConcentrations(ivSeries, parent).Select(entry => entry.Concentration).ToList(), out reason)
      != null;

  /// <summary>The number of unique nonzero concentrations.</summary>
  public static int CountDistinctNonZero(IEnumerable<double> concentrations)
  {
    // Values are sorted and each one is compared only with the values already kept. So 0.00005 is
    // treated as zero, and 1.0, 1.00008, 1.00016 count as two: the third is 0.00016 from 1.0.
    var unique = new List<double>();
    foreach (var concentration in concentrations
             .Where(c => Math.Abs(c) > ConcentrationTolerance)
             .OrderBy(c => c))
    {
      if (!unique.Any(existing => Math.Abs(existing - concentration) <= ConcentrationTolerance))
      {
        unique.Add(concentration);
      }
    }
    return unique.Count;
  }
}
