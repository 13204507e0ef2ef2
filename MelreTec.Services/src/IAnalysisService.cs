/*
 * Declares the analysis operations that callers use to filter, reprocess and summarise measurement
 * lists, to fit intrinsic-viscosity and model curves, and to compute injection and shear values.
 * Members that take the raw and processed lists by ref may replace either list the caller holds,
 * so callers should read both variables again after each call. Most fitting results come back
 * through out parameters, which an implementation must assign on every normal return.
 */
using System.Collections.Generic;

using MelreTec.Common;
using MelreTec.Events;
using MelreTec.Model;

namespace MelreTec.Services
{
    public interface IAnalysisService
    {
        /// <summary>
        /// The threshold comes first. Both lists are ref, so after the call the caller's variables
        /// may point to different list instances than the ones passed in.
        /// </summary>
        void FilterRSquared(
            double rSquared,
            ref List<MeasurementRawData> measurementRawData,
            ref List<MeasurementProcessedData> measurementProcessedData);
        void FilterPriming(
            ref List<MeasurementRawData> measurementRawData,
            ref List<MeasurementProcessedData> measurementProcessedData);
        double CalculateEffectiveVolumeFraction(double concentration, double r, double molecularWeight);
        /// <summary>
        /// The run info list is passed by value and the two measurement lists by ref, so only the
        /// measurement lists can be swapped for new instances.
        /// </summary>
        void ReprocessData(
            ReprocessEvent message,
            List<JobRunInfoData> jobRunInfoData,
            ref List<MeasurementRawData> measurementRawData,
            ref List<MeasurementProcessedData> measurementProcessedData);

        /// <summary>
        /// Unlike the filters, the summary list is an out parameter, so whatever list the caller's
        /// variable held before the call is replaced.
        /// </summary>
        void CreateSummaryData(
            AverageType averageType,
            bool isGroupByAll,
            bool isGroupByTemperature,
            bool isGroupByShearRate,
            double tempMargin,
            double shearMargin,
            List<MeasurementProcessedData> measurementProcessedData,
            out List<MeasurementSummaryData> measurementSummaryData);

        List<MeasurementSummaryData> CreateWRMSummaryDataFromSummaryRows(List<MeasurementSummaryData> summaryRows);
        /// <summary>
        /// The three fits take the same (x, y) list and return four outputs each. The final out
        /// list holds unnamed double pairs, not the named tuple type used for input.
        /// </summary>
        void CalculateKraemerIntrinsicViscosity(
            List<(double x, double y)> points, 
            out double IV_K, 
            out double R2_Kraemer,
            out double KK,
            out List<(double, double)> pairs);
        void CalculateHugginsIntrinsicViscosity(
            List<(double x, double y)> points,
            out double IV_H,
            out double R2_Huggins,
            out double KH,
            out List<(double, double)> pairs);
        void CalculateMartinIntrinsicViscosity(
            List<(double x, double y)> points,
            out double IV_M,
            out double R2_Martin,
            out double KM,
            out List<(double, double)> pairs);
        List<double> CalculateReducedIntrinsicViscosity(double mediaViscosity, Dictionary<double, List<double>> dictConcViscosity);
        double CalculateSinglePointIntrinsicViscosity(SinglePointIVMethod method, double eta_r, double eta_sp, double concentration);

        double CalculateInjectionForce(double viscosity, double injectionRate_mls, double needleLength_mm, double barrelID_mm, double needleID_mm);
        /// <summary>
        /// Takes the same needle and barrel arguments as CalculateInjectionForce, with
        /// injectionForce in place of injectionRate_mls.
        /// </summary>
        double CalculateInjectionRateFromForce(
            double viscosity,
            double injectionForce,
            double needleLength_mm,
            double barrelID_mm,
            double needleID_mm);
        double CalculateInjectionRate(double shearRate, double needleID_mm);
        /// <summary>
        /// Takes parallel shearRates and shearStresses arrays plus an int onsetIndex into them,
        /// where CalculateInjectionForce takes one viscosity.
        /// </summary>
        double CalculateInjectionForceNonNewtonian(
            double injectionRate_mls,
            double needleLength_mm,
            double barrelID_mm,
            double needleID_mm,
            double[] shearRates,
            double[] shearStresses,
            int onsetIndex);
        double CalculateShearRate(double injectionRate_ml_s, double needleID_mm);

        /// <summary>
        /// Besides the bool result, it returns a log string and an int error code through out
        /// parameters.
        /// </summary>
        bool DetermineBehavior(
            System.Collections.ObjectModel.ObservableCollection<PlotPoint> data, 
            BehaviorThresholds thresholds, 
            out double plateauViscosity, 
            out double onSetShearRate,
            out double powerLawIndex,
            out string logs,
            out int errorCode);
        double CalculateStandardDeviation(IEnumerable<double> values);
        double CalculateOffset(System.Collections.ObjectModel.ObservableCollection<PlotPoint> data, double minimumLogDifference);
        double CalculateClusterSize(double plateauViscosity, double onSetShearRate, double chipTemperature);
        /// <summary>
        /// ModelFit and ResetModelParameters take the same arguments and return void, so any result
        /// must come back through the objects passed in, such as fittingData.
        /// </summary>
        void ModelFit(double[] xData, double[] yData, ModelFittingData fittingData);
        void ResetModelParameters(double[] xData, double[] yData, ModelFittingData fittingData);
        /// <summary>
        /// These three take the processed list first and the raw list second, the reverse of the
        /// filters' order.
        /// </summary>
        void CalculateStandardDeviationFromRaw(
            ref List<MeasurementProcessedData> processedData, 
            ref List<MeasurementRawData> measurementRawData);
        void CalculateAverageViscosity(
            ref List<MeasurementProcessedData> processedData, 
            ref List<MeasurementRawData> measurementRawData);
        void CalculateAverageProcessedViscosity(
            ref List<MeasurementProcessedData> processedData, 
            ref List<MeasurementRawData> measurementRawData);

        /// <summary>
        /// Overloads the sequence version above. This one returns nothing and takes a ref processed
        /// list instead.
        /// </summary>
        void CalculateStandardDeviation(ref List<MeasurementProcessedData> processedData);
        /// <summary>
        /// Takes parallel x and y lists and returns activationEnergy, intercept and rSquared
        /// through out parameters.
        /// </summary>
        void LinearFitForActivationEnergy(List<double> x_data, List<double> y_data, out double activationEnergy, out double intercept, out double rSquared);
    }
}
