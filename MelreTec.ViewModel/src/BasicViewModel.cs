/*
 * Drives the basic model-fitting panel. It holds the current ModelFittingData and the X/Y arrays
 * of the plotted series, and exposes commands to reload the graph, fit the model, reset parameters
 * to starting values and evaluate the model at a chosen X. SetModelFittingData must be called
 * before the commands run, since they all read ModelFittingData. Fitting and resetting first pass
 * ValidateRange, and each action records an audit event under the current user name. Change events
 * from ModelFittingData are used to log parameters that become fixed and to clear the calculator
 * when the model type changes.
 */
using Caliburn.Micro;
using MelreTec.Model;
using MelreTec.Repositories;
using MelreTec.Services;
using System;
using System.Linq;
using System.Windows.Input;

namespace MelreTec.ViewModel
{
    public class BasicViewModel : PropertyChangedBase
    {
        private readonly IAnalysisService _analysisService;
        private readonly IAuditRepository _auditRepository;


        /// <summary>
        /// Both services are resolved from the service locator here, so they must be registered
        /// before this view model is created.
        /// </summary>
        public BasicViewModel(ProcessWorkflowViewModel processWorkflowViewModel) : base()
        {
            _analysisService = CommonServiceLocator.ServiceLocator.Current.GetInstance<IAnalysisService>();
            _auditRepository = CommonServiceLocator.ServiceLocator.Current.GetInstance<IAuditRepository>();

            ProcessWorkflowViewModel = processWorkflowViewModel;
        }

        public ProcessWorkflowViewModel ProcessWorkflowViewModel { get; set; }

        private ModelFittingData _modelFittingData;

        /// <summary>
        /// The setter is private; the data is replaced only through SetModelFittingData, which also
        /// moves the change handler.
        /// </summary>
        public ModelFittingData ModelFittingData
        {
            get { return _modelFittingData; }
            private set
            {
                _modelFittingData = value;
                NotifyOfPropertyChange(nameof(ModelFittingData));
            }
        }
        /// <summary>
        /// Set by the caller. Both arrays go to the analysis service for fitting and resetting,
        /// while range checks and fit bounds read only XValues.
        /// </summary>
        public double[] YValues { get; set; }

        public double[] XValues { get; set; }




        /// <summary>
        /// The command is obtained from CommandCache, keyed by this instance and the property name.
        /// </summary>
        public ICommand ToggleFitClicked
        {
            get
            {
                return CommandCache.GetOrCreate(this, nameof(ToggleFitClicked),
                    _ => { ToggleFit(); });
            }
        }

        public ICommand FitModelClicked
        {
            get
            {
                return CommandCache.GetOrCreate(this, nameof(FitModelClicked),
                    _ => { FitModel(); });
            }
        }

        public ICommand ResetParametersClicked
        {
            get
            {
                return CommandCache.GetOrCreate(this, nameof(ResetParametersClicked),
                    _ => { ResetModelParameters(); });
            }
        }

        /// <summary>
        /// The old instance is unhooked before the new one is hooked, so changes are observed from
        /// only one instance at a time. The argument must not be null because UpdateModelInfo is
        /// called on it. The calculator is cleared for the new data.
        /// </summary>
        public void SetModelFittingData(ModelFittingData modelFittingData)
        {
            if (ModelFittingData != null)
            {
                ModelFittingData.PropertyChanged -= ModelFittingData_PropertyChanged;
            }
            ModelFittingData = modelFittingData;
            ModelFittingData.UpdateModelInfo();
            ModelFittingData.PropertyChanged += ModelFittingData_PropertyChanged;
            ResetCalculator();
        }

        /// <summary>
        /// ParamFixed changes lead to audit logging, and ModelType changes clear the calculator.
        /// Other property changes are ignored.
        /// </summary>
        private void ModelFittingData_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(ModelFittingData.ParamFixed))
            {
                LogFixedParameters();
            }
            else if (e.PropertyName == nameof(ModelFittingData.ModelType))
            {
                ResetCalculator();
            }
        }

        /// <summary>
        /// Snapshot of the fix flags from the last check, used to detect flags that went from false
        /// to true.
        /// </summary>
        private bool[] _previousParamFixed;
        private void LogFixedParameters()
        {
            // On the first call, or when the parameter count changed (e.g. moving from a 3- to a
            // 4-parameter model), only the snapshot is taken and nothing is logged.
            if (_previousParamFixed == null || _previousParamFixed.Length != ModelFittingData.ParamFixed.Length)
            {
                _previousParamFixed = new bool[ModelFittingData.ParamFixed.Length];
                Array.Copy(ModelFittingData.ParamFixed, _previousParamFixed, ModelFittingData.ParamFixed.Length);
                return;
            }

            for (int i = 0; i < ModelFittingData.ParamFixed.Length; i++)
            {
                // Only parameters that are newly fixed and visible are logged; unfixing a
                // parameter writes no event.
                if (ModelFittingData.ParamFixed[i] && !_previousParamFixed[i] && ModelFittingData.ParamVisibilities[i])
                {
                    var param = ModelFittingData.ParamNames[i];
                    var val = ModelFittingData.ParamValues[i];
                    var model = ModelFittingData.ModelFunctionName;
                    var seriesName = ProcessWorkflowViewModel.PlotConfigurationViewModel.SelectedGroup?.GroupName ?? "Unknown";
                    _auditRepository.AddAuditEvent("ParameterFixed", Environment.UserName, $"User set parameter '{param}' as fixed with value {val.ToString("G4")} for model {model} on series '{seriesName}'");
                }
            }
            // The snapshot is refreshed after the loop so the same change is not logged twice.
            Array.Copy(ModelFittingData.ParamFixed, _previousParamFixed, ModelFittingData.ParamFixed.Length);
        }

        /// <summary>
        /// Only reloads the basic graph using the model's current X and Y data types.
        /// </summary>
        private void ToggleFit()
        {
            ProcessWorkflowViewModel.ReloadBasicGraph(ModelFittingData.XDataType, ModelFittingData.YDataType);
        }
        /// <summary>
        /// Stops if the range check fails. Otherwise it records which visible parameters are fixed,
        /// runs the fit through the analysis service, and reloads the graph so the plot shows
        /// ModelFittingData after fitting.
        /// </summary>
        private void FitModel()
        {
            if (!ValidateRange()) return;

            var fixedParams = "";
            for (int i = 0; i < ModelFittingData.ParamFixed.Length; i++)
            {
                if (ModelFittingData.ParamFixed[i] && ModelFittingData.ParamVisibilities[i])
                {
                    var param = ModelFittingData.ParamNames[i];
                    var val = ModelFittingData.ParamValues[i];

                    // Values use G4 formatting, four significant digits, e.g. 1.23456 becomes
                    // "1.235". Each entry ends with ", ".
                    fixedParams += $"{param}={val.ToString("G4")}, ";
                }
            }

            if (fixedParams.Length > 0)
            {
                // Drops the trailing ", ", e.g. "a=1.5, b=2, " becomes "a=1.5, b=2". When nothing
                // is fixed the suffix stays empty.
                fixedParams = fixedParams.Substring(0, fixedParams.Length - 2);
                fixedParams = " with fixed parameters: " + fixedParams;
            }
            _auditRepository.AddAuditEvent("FitModelClicked", Environment.UserName, $"User chose to fit series '{ProcessWorkflowViewModel.PlotConfigurationViewModel.SelectedGroup?.GroupName ?? "Unknown"}' with {ModelFittingData.ModelFunctionName}{fixedParams}");

            _analysisService.ModelFit(XValues, YValues, ModelFittingData);
            ProcessWorkflowViewModel.ReloadBasicGraph(ModelFittingData.XDataType, ModelFittingData.YDataType);
        }

        /// <summary>
        /// With no series it leaves basic mode, sets the model type to None and warns. Otherwise it
        /// turns off the custom x-range and sets the fit bounds to the data extent. For Quadratic
        /// and RossMinton it makes sure concentration data exists. It then reloads, asks the
        /// analysis service for starting parameters, reloads again, clears the calculator and
        /// writes an audit event.
        /// </summary>
        private void ResetModelParameters()
        {
            if (ProcessWorkflowViewModel.PlotConfigurationViewModel.MeasurementSummaryGroupData == null ||
                ProcessWorkflowViewModel.PlotConfigurationViewModel.MeasurementSummaryGroupData.Count == 0)
            {
                ProcessWorkflowViewModel.IsBasic = false;
                NotifyOfPropertyChange("IsBasic");
                ModelFittingData.ModelType = ModelFitType.None;
                new DialogService().ShowWarning("No series found", "There are no existing series to fit. Please create a series to fit.");
                return;
            }

            ModelFittingData.UseXRange = false;

            if (XValues != null && XValues.Length > 0)
            {
                // Linear scan for the data extent, e.g. {3, 1, 4} gives FitXMin 1 and FitXMax 4. A
                // null or empty array leaves the previous bounds.
                double min = XValues[0];
                double max = XValues[0];
                for (int i = 1; i < XValues.Length; i++)
                {
                    if (XValues[i] < min) min = XValues[i];
                    if (XValues[i] > max) max = XValues[i];
                }
                ModelFittingData.FitXMin = min;
                ModelFittingData.FitXMax = max;
            }

            if (!ValidateRange()) return;

            ModelFitType modelType = ModelFittingData.ModelType;

            // Only these two model types need concentration values in the selected group's
            // analysis parameters.
            bool needsConcentrationData = modelType == ModelFitType.Quadratic || modelType == ModelFitType.RossMinton;
            bool isDataGoodForModeling = true;

            if (needsConcentrationData)
            {
                string message;
                isDataGoodForModeling = CreateNewSeriesModalViewModel.IsDataGoodForCreatingIVSeries(ProcessWorkflowViewModel.PlotConfigurationViewModel.SelectedGroup.AnalysisParameters, out message);

                if (!isDataGoodForModeling)
                {
                    // The parameters modal is shown once and the data is checked again. If it is
                    // still invalid, an error is shown, the model type falls back to None and the
                    // reset stops.
                    ProcessWorkflowViewModel.ShowModelFittingParametersModal(true);
                    isDataGoodForModeling = CreateNewSeriesModalViewModel.IsDataGoodForCreatingIVSeries(ProcessWorkflowViewModel.PlotConfigurationViewModel.SelectedGroup.AnalysisParameters, out message);
                    if (!isDataGoodForModeling)
                    {
                        new DialogService().ShowError("Input error", $"Valid concentration data is required for proper {modelType} fitting.");
                        ModelFittingData.ModelType = ModelFitType.None;
                        return;
                    }
                }
            }

            if (isDataGoodForModeling)
            {
                ModelFittingData.UseXRange = false;
                ProcessWorkflowViewModel.ReloadBasicGraph(ModelFittingData.XDataType, ModelFittingData.YDataType);

                // The extent is taken again here, after ReloadBasicGraph has run, and just before
                // the analysis service computes starting parameters.
                if (XValues != null && XValues.Length > 0)
                {
                    double min = XValues[0];
                    double max = XValues[0];
                    for (int i = 1; i < XValues.Length; i++)
                    {
                        if (XValues[i] < min) min = XValues[i];
                        if (XValues[i] > max) max = XValues[i];
                    }
                    ModelFittingData.FitXMin = min;
                    ModelFittingData.FitXMax = max;
                }
                _analysisService.ResetModelParameters(XValues, YValues, ModelFittingData);
                ProcessWorkflowViewModel.ReloadBasicGraph(ModelFittingData.XDataType, ModelFittingData.YDataType);
                ResetCalculator();
                _auditRepository.AddAuditEvent("ResetModelParamsClicked", Environment.UserName, $"User chose to reset series '{ProcessWorkflowViewModel.PlotConfigurationViewModel.SelectedGroup?.GroupName ?? "Unknown"}' with {ModelFittingData.ModelFunctionName} back to the default guess prior to fitting");
            }
        }

        /// <summary>
        /// Passes immediately when no custom x-range is used. Otherwise the bounds may be in either
        /// order but must differ; NaN bounds also fail the check. The inclusive range must hold at
        /// least the parameter count plus one points. Example: bounds 5 and 2 give [2, 5], and a
        /// 3-parameter model needs 4 X values in it.
        /// </summary>
        private bool ValidateRange()
        {
            if (!ModelFittingData.UseXRange) return true;

            double min = Math.Min(ModelFittingData.FitXMin, ModelFittingData.FitXMax);
            double max = Math.Max(ModelFittingData.FitXMin, ModelFittingData.FitXMax);

            if (!(min < max))
            {
                new DialogService().ShowWarning("Invalid range", "X min must be less than X max.");
                return false;
            }

            // Count points in fit range
            int pointsInRange = 0;
            if (XValues != null)
            {
                for (int i = 0; i < XValues.Length; i++)
                {
                    if (XValues[i] >= min && XValues[i] <= max)
                    {
                        pointsInRange++;
                    }
                }
            }

            int requiredPoints;
            try
            {
                requiredPoints = ModelFittingData.GetParameterCount(ModelFittingData.ModelType) + 1;
            }
            catch
            {
                // If the parameter count cannot be determined for the model type, two points are
                // required instead.
                requiredPoints = 2; // Fallback
            }

            if (pointsInRange < requiredPoints)
            {
                new DialogService().ShowWarning("Invalid range", $"At least {requiredPoints} points must fall within the entered x-range for {ModelFittingData.ModelType} fitting.");
                return false;
            }

            return true;
        }

        



        /// <summary>
        /// CalculatorX is the input and CalculatorY the output of the single-point model
        /// evaluation.
        /// </summary>
        private double _calculatorX;
        public double CalculatorX
        {
            get => _calculatorX;
            set
            {
                _calculatorX = value;
                NotifyOfPropertyChange(nameof(CalculatorX));
            }
        }

        private double _calculatorY;
        public double CalculatorY
        {
            get => _calculatorY;
            set
            {
                _calculatorY = value;
                NotifyOfPropertyChange(nameof(CalculatorY));
            }
        }

        public ICommand CalculateYClicked
        {
            get
            {
                return CommandCache.GetOrCreate(this, nameof(CalculateYClicked),
                    _ => { CalculateY(); });
            }
        }

        /// <summary>
        /// Sets CalculatorY to the model's value at CalculatorX. It gives NaN when there is no
        /// data, when the model type is None, or when Extrapolate throws.
        /// </summary>
        private void CalculateY()
        {
            try
            {
                if (ModelFittingData == null || !ModelFittingData.IsNotNoneType)
                {
                    CalculatorY = double.NaN;
                    return;
                }

                double y = ModelFittingData.Extrapolate(CalculatorX);
                CalculatorY = y;
            }
            catch
            {
                CalculatorY = double.NaN;
            }
        }

        /// <summary>
        /// Called for new data, model type changes and parameter resets so that a stale result is
        /// never shown against a different model.
        /// </summary>
        private void ResetCalculator()
        {
            CalculatorX = 0;
            CalculatorY = 0;
        }

        private bool _isEnabled;
        public bool IsEnabled 
        {
            get => _isEnabled;
            set
            {
                _isEnabled = value;
                NotifyOfPropertyChange("IsEnabled");
            }
        }

        /// <summary>
        /// Setting this also notifies the properties derived from it: IsNotWRM,
        /// FunctionVisibilities and RossOrWRM.
        /// </summary>
        private bool _isWRM;
        public bool IsWRM
        {
            get => _isWRM;
            set
            {
                _isWRM = value;
                NotifyOfPropertyChange("IsWRM");
                NotifyOfPropertyChange("IsNotWRM");
                NotifyOfPropertyChange("FunctionVisibilities");
                NotifyOfPropertyChange(nameof(RossOrWRM));
            }
        }

        public bool IsNotWRM => !IsWRM;

        /// <summary>
        /// Inverse of ShowActivationEnergy; that setter raises the notification for this property.
        /// </summary>
        public bool IsEmpty => !ShowActivationEnergy;

        private bool _showActivationEnergy;
        public bool ShowActivationEnergy 
        { 
            get => _showActivationEnergy; 
            set
            {
                _showActivationEnergy = value;
                NotifyOfPropertyChange("ShowActivationEnergy");
                NotifyOfPropertyChange(nameof(IsEmpty));
            }
        }

        private double _activationEnergy;
        public double ActivationEnergy 
        { 
            get => _activationEnergy; 
            set
            {
                _activationEnergy = value;
                NotifyOfPropertyChange("ActivationEnergy");
            }
        }

        private double _rSquared;
        public double RSquared 
        { 
            get => _rSquared;
            set
            {
                _rSquared = value;
                NotifyOfPropertyChange("RSquared");
            }
        }

        /// <summary>
        /// Also notifies FunctionVisibilities and RossOrWRM, which depend on this flag.
        /// </summary>
        private bool _showRossMinton;
        public bool ShowRossMinton 
        { 
            get => _showRossMinton;
            set
            {
                _showRossMinton = value;
                NotifyOfPropertyChange("ShowRossMinton");
                NotifyOfPropertyChange("FunctionVisibilities");
                NotifyOfPropertyChange(nameof(RossOrWRM));
            }
        }

        /// <summary>
        /// Computed on each read and true when either flag is set. Both the ShowRossMinton and
        /// IsWRM setters raise its notification.
        /// </summary>
        public bool RossOrWRM => ShowRossMinton || IsWRM;
    }
}
