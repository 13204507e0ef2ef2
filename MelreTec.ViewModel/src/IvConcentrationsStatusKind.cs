namespace MelreTec.ViewModel;

/// <summary>
/// State of the concentrations of an intrinsic viscosity series: ready for the fit, missing
/// values, or an entry that failed its check.
/// </summary>
public enum IvConcentrationsStatusKind
{
  Incomplete,
  Ready,
  InvalidEntry
}
