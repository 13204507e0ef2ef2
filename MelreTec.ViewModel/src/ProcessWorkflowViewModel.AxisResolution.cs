/*
 * Turns an axis label chosen for a plot into the name of a data property on measurement rows, and
 * reads numeric values from rows by that name. Labels are normalized and matched
 * case-insensitively against the ParameterInfo tuples. In each tuple the first item is the value
 * property, and the fourth and fifth items are error properties. The processed viscosity label
 * skips that lookup. The two resolve methods fail when no property or more than one distinct
 * property matches. TryGetNumericPropertyValue reads values through a cached accessor, and
 * ScaleErrorToPlottedValue uses it to carry an error from an apparent property onto its paired
 * plotted property.
 */
#region NAMESPACES

using Caliburn.Micro;
using MelreTec.Common;
using MelreTec.Event;
using MelreTec.Events;
using MelreTec.Model;
using MelreTec.Services;
using GongSolutions.Wpf.DragDrop;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Effects;
using System.Windows.Threading;
#endregion

namespace MelreTec.ViewModel
{
    public partial class ProcessWorkflowViewModel : WorkflowViewModelBase, IHandle<FilterRequestEvent>, IHandle<ReprocessRequestEvent>, IHandle<AnalysisParameterEvent>, IHandle<CreateNewSeriesEvent>, IHandle<PlotConfigurationEvent>, IHandle<GraphSelectedGroup>, IDragSource, IDropTarget, IHandle<ReprocessSingleRequestEvent>, IHandle<LoadDatabaseEvent>, IHandle<LoadCustomDataEvent>
    {
        #region PUBLIC/INTERNAL PROPERTIES
        /// <summary>
        /// Returns every tuple that matches the label, even more than one, so callers decide
        /// whether duplicates are ambiguous. Returns an empty list for a blank label or empty
        /// ParameterInfo.
        /// </summary>
        private List<Tuple<string, string, string, string, string>> FindParameterInfoByAxisLabel(string axisLabel)
        {
            string normalizedAxisLabel = NormalizeAxisLabel(axisLabel);
            // Built from the raw label, not the normalized one, so a label that differs from a
            // parameter only by an empty unit suffix can still match.
            string normalizedAxisLabelWithoutEmptyUnits = RemoveEmptyUnitSuffix(axisLabel);
            if (string.IsNullOrWhiteSpace(normalizedAxisLabel)
                || ParameterInfo == null
                || ParameterInfo.Count == 0)
            {
                return new List<Tuple<string, string, string, string, string>>();
            }

            return ParameterInfo
                .Where(paramInfo =>
                {
                    // Each parameter yields three forms: its name alone, its name with units, and
                    // the with-units form minus an empty unit suffix.
                    string normalizedDisplayName = BuildAxisDisplayLabel(paramInfo, false);
                    string normalizedAxisLabelWithUnits = BuildAxisDisplayLabel(paramInfo, true);
                    string normalizedAxisLabelWithUnitsWithoutEmptyUnits = RemoveEmptyUnitSuffix(normalizedAxisLabelWithUnits);

                    // Checks all six pairs of the three parameter forms against the two label
                    // forms; any single match keeps the tuple.
                    return string.Equals(normalizedDisplayName, normalizedAxisLabel, StringComparison.OrdinalIgnoreCase)
                        || string.Equals(normalizedAxisLabelWithUnits, normalizedAxisLabel, StringComparison.OrdinalIgnoreCase)
                        || string.Equals(normalizedAxisLabelWithUnitsWithoutEmptyUnits, normalizedAxisLabel, StringComparison.OrdinalIgnoreCase)
                        || string.Equals(normalizedDisplayName, normalizedAxisLabelWithoutEmptyUnits, StringComparison.OrdinalIgnoreCase)
                        || string.Equals(normalizedAxisLabelWithUnits, normalizedAxisLabelWithoutEmptyUnits, StringComparison.OrdinalIgnoreCase)
                        || string.Equals(normalizedAxisLabelWithUnitsWithoutEmptyUnits, normalizedAxisLabelWithoutEmptyUnits, StringComparison.OrdinalIgnoreCase);
                })
                .ToList();
        }

        /// <summary>
        /// Converts the label to its display name first, then builds either the
        /// duplicate-definition text or the missing-data text.
        /// </summary>
        private static string BuildAxisResolutionMessage(string axisLabel, bool isAmbiguous)
        {
            axisLabel = AxisDisplayNames.ToDisplayName(axisLabel);

            if (isAmbiguous)
            {
                return "Multiple axis definitions found for " + axisLabel + ". Rename custom parameters to unique names.";
            }

            return "No " + axisLabel + " for any Runs.";
        }

        /// <summary>
        /// On success sets propertyName and leaves errorMessage null. On failure sets errorMessage
        /// and leaves propertyName null.
        /// </summary>
        private bool TryResolveAxisProperty(string axisLabel, out string propertyName, out string errorMessage)
        {
            propertyName = null;
            errorMessage = null;

            string normalizedLabel = NormalizeAxisLabel(axisLabel);
            if (string.IsNullOrWhiteSpace(normalizedLabel))
            {
                errorMessage = BuildAxisResolutionMessage("selected axis", false);
                return false;
            }

            // The processed viscosity label maps straight to a fixed property, so it resolves even
            // when no ParameterInfo entry describes it.
            if (IsProcessedViscosityAxisLabel(normalizedLabel))
            {
                propertyName = ProcessedViscosityProperty;
                return true;
            }

            var matchedParameterInfo = FindParameterInfoByAxisLabel(normalizedLabel);

            if (matchedParameterInfo.Count == 0)
            {
                errorMessage = BuildAxisResolutionMessage(normalizedLabel, false);
                return false;
            }

            // Blank names are dropped and names differing only in case count as one. For example,
            // tuples naming "Temp" and "temp" resolve to a single property, while "Temp" and
            // "Temp2" are reported as ambiguous.
            var matchedProperties = matchedParameterInfo
                .Select(p => p.Item1)
                .Where(p => !string.IsNullOrWhiteSpace(p))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();

            if (matchedProperties.Count != 1)
            {
                errorMessage = BuildAxisResolutionMessage(normalizedLabel, true);
                return false;
            }

            propertyName = matchedProperties[0];
            return true;
        }

        /// <summary>
        /// Returns false without any message when the label is blank, unmatched or has no error
        /// property, so a missing error bar is not reported. Only several distinct error properties
        /// set errorMessage.
        /// </summary>
        private bool TryResolveAxisErrorProperty(string axisLabel, ErrorBarType errorBarType, out string errorPropertyName, out string errorMessage)
        {
            errorPropertyName = null;
            errorMessage = null;

            string normalizedLabel = NormalizeAxisLabel(axisLabel);
            if (string.IsNullOrWhiteSpace(normalizedLabel))
            {
                return false;
            }

            var matchedParameterInfo = FindParameterInfoByAxisLabel(normalizedLabel);

            if (matchedParameterInfo == null || matchedParameterInfo.Count == 0)
            {
                return false;
            }

            // Range error bars read the fifth tuple item; every other error bar type reads the
            // fourth.
            Func<Tuple<string, string, string, string, string>, string> selector = errorBarType == ErrorBarType.Range
                ? p => p.Item5
                : p => p.Item4;

            var matchedErrorProperties = matchedParameterInfo
                .Select(selector)
                .Where(p => !string.IsNullOrWhiteSpace(p))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();

            if (matchedErrorProperties.Count == 0)
            {
                return false;
            }

            if (matchedErrorProperties.Count > 1)
            {
                errorMessage = BuildAxisResolutionMessage(normalizedLabel, true);
                return false;
            }

            errorPropertyName = matchedErrorProperties[0];
            return true;
        }

        private static bool TryGetNumericPropertyValue(MeasurementSummaryData dataRow, string propertyName, out double value)
        {
            value = 0.0;
            if (dataRow == null || string.IsNullOrWhiteSpace(propertyName))
            {
                return false;
            }

            // The processed viscosity value counts only on rows marked as reprocessed; on other
            // rows it is treated as absent.
            if (propertyName == ProcessedViscosityProperty && !dataRow.IsReprocessed)
            {
                return false;
            }

            // Properties are looked up by name through the accessor cache; an unknown name yields
            // no getter and a false result.
            var getter = PropertyAccessorCache.GetAccessor(dataRow.GetType(), propertyName);
            if (getter == null)
            {
                return false;
            }

            var rawValue = getter(dataRow);
            if (rawValue == null)
            {
                return false;
            }

            try
            {
                value = Convert.ToDouble(rawValue);
                return !double.IsNaN(value) && !double.IsInfinity(value);
            }
            catch (FormatException)
            {
                return false;
            }
            catch (InvalidCastException)
            {
                return false;
            }
            catch (OverflowException)
            {
                return false;
            }
        }

        /// <summary>
        /// Gives the error unchanged when the plotted property has no apparent counterpart in
        /// ApparentPropertyOfTrueProperty.
        /// </summary>
        private static double ScaleErrorToPlottedValue(MeasurementSummaryData row, string plottedProperty, double apparentError)
        {
            if (!ApparentPropertyOfTrueProperty.TryGetValue(plottedProperty, out var apparentProperty))
            {
                return apparentError;
            }

            // Both values must be read and be positive, which also keeps the division below from
            // dividing by zero.
            if (TryGetNumericPropertyValue(row, plottedProperty, out var trueValue)
                && trueValue > 0
                && TryGetNumericPropertyValue(row, apparentProperty, out var apparentValue)
                && apparentValue > 0)
            {
                // Scales by the ratio of the true value to the apparent value. For example, an
                // apparent error of 0.2 with true value 10 and apparent value 5 gives 0.4.
                return apparentError * trueValue / apparentValue;
            }

            // NaN signals that no scaled error could be derived for this row.
            return double.NaN;
        }
        #endregion
    }
}
