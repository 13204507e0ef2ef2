/*
 * Prepares imported measurement data and handles the database files behind it.
 * BuildWrmTrueValueIndex, EnsureRowId and TryAssignRowId give group references and WRM rows a
 * RowId drawn from summary rows, looked up by segment key, then by plain key, then by exact true
 * shear-rate and viscosity values. Open-file dialogs return (name without extension, full path)
 * tuples. CopyFile copies a file into a destination folder, creating the folder if needed, then
 * adds an access rule to the copy.
 */
using Microsoft.Win32;
using OfficeOpenXml;
using MelreTec.Common;
using MelreTec.Event;
using MelreTec.Model;
using MelreTec.Services;
using RSMath;
using GaldeBex;
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Windows;

namespace MelreTec.Services
{
    public partial class FileReadWriteService
    {
        /// <summary>
        /// Holds a fit parameter's name with its value kept as the text that was written. The
        /// invariant-culture parse means "1,5" does not parse, so EffectiveValue is null, while
        /// "1.5e3" reads back as 1500.
        /// </summary>
        private sealed record ModelFitParameter(string Name, string Value)
        {
            /// <summary>
            /// The written value read back as a number, so the export holds what the report shows;
            /// null when it is not a number ("NaN", "∞").
            /// </summary>
            public double? EffectiveValue => double.TryParse(Value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double number) && double.IsFinite(number) ? number : null;
        }

        /// <summary>
        /// Bundles one model fit's result as display strings: model name, convergence text,
        /// parameter list and R².
        /// </summary>
        private sealed record ModelFitSummary(string Model, string Convergence, IReadOnlyList<ModelFitParameter> Parameters, string RSquared)
        {
            /// <summary>
            /// [η] approximated by a change-in-state fit (ApproxRh); UsesDafT is true for a fit that
            /// also yields [η∞] (IntrinsicConstant) and the fitting parameter m (Parameter3). No model
            /// of ModelFitType has these, so they stay unset for now.
            /// </summary>
            public double? ApproxRh { get; init; }

            public bool UsesDafT { get; init; }
            public double IntrinsicConstant { get; init; }
            public double Parameter3 { get; init; }
        }

        /// <summary>
        /// Returns null rather than an empty index when there is no WRM data, so callers can skip
        /// the true-value fallback entirely. Lookups need exact double equality on both the shear
        /// rate and the viscosity.
        /// </summary>
        private static Dictionary<(string, int, double, double), MeasurementSummaryData>? BuildWrmTrueValueIndex(
            List<MeasurementSummaryData>? wrmData)
        {
            if (wrmData == null || wrmData.Count == 0)
            {
                return null;
            }
            var index = new Dictionary<(string, int, double, double), MeasurementSummaryData>();
            foreach (var w in wrmData)
            {
                var key = (w.ID, w.RunID, w.TrueShearRate_1_S, w.True_Viscosity_mPa_S);
                // The first row with a given key wins; later duplicates are ignored instead of
                // making Add throw.
                if (!index.ContainsKey(key))
                {
                    index.Add(key, w);
                }
            }
            return index;
        }

        /// <summary>
        /// Only fills an empty RowId, so an identifier that is already set stays stable across
        /// repeated calls.
        /// </summary>
        private static void EnsureRowId(MeasurementSummaryData summary)
        {
            if (string.IsNullOrEmpty(summary.RowId))
            {
                summary.RowId = BuildRowIdFor(summary);
            }
        }

        /// <summary>
        /// Returns true at once if the reference already has a RowId. Otherwise it tries the
        /// segment key, then the run/shear/viscosity key, then the true-value index, and returns
        /// false with the reference unchanged when all three miss.
        /// </summary>
        private static bool TryAssignRowId(GroupReference reference, Dictionary<SummaryRowKey, MeasurementSummaryData> bySegmentKey, Dictionary<SummaryRowKey, MeasurementSummaryData> byKey, Dictionary<(string, int, double, double), MeasurementSummaryData>? byTrueValues, List<MeasurementSummaryData>? wrmData)
        {
            if (!string.IsNullOrEmpty(reference.RowId))
            {
                return true;
            }

            MeasurementSummaryData? source = null;
            // A Segment of zero is treated as having no segment, so only the plain key is tried.
            if (reference.Segment != 0)
            {
                bySegmentKey.TryGetValue(SummaryRowKey.RunShearViscositySegment(reference), out source);
            }
            if (source == null)
            {
                byKey.TryGetValue(SummaryRowKey.RunShearViscosity(reference), out source);
            }
            // When a summary row is found, the first WRM row matching the reference's measured
            // shear rate and viscosity is given the same RowId, which keeps the two lists linked.
            if (source != null)
            {
                var matchingWrm = wrmData?.FirstOrDefault(w =>
                    w.ID == reference.JobID
                    && w.RunID == reference.RunID
                    && w.ShearRate_1_S == reference.ShearRate
                    && w.Viscosity_mPa_S == reference.Viscosity);
                if (matchingWrm != null)
                {
                    matchingWrm.RowId = source.RowId;
                }
            }
            // The true-value index is only a fallback. It compares the reference's ShearRate and
            // Viscosity against the WRM rows' true values, not their measured ones.
            if (source == null && byTrueValues != null)
            {
                byTrueValues.TryGetValue((reference.JobID, reference.RunID, reference.ShearRate, reference.Viscosity), out source);
            }
            if (source == null)
            {
                return false;
            }

            reference.RowId = source.RowId;
            // Sync segments from source to reference
            if (source.Segments != null)
            {
                // ToList gives the reference its own list, so later edits to either side's list do
                // not change the other.
                reference.Segments = source.Segments.ToList();
            }
            return true;
        }

        /// <summary>
        /// Resets the marker models on every summary group before the data is bound to the UI.
        /// </summary>
        public void PrepareSeriesCollectionForUi(MeasurementWorkflowData data)
        {
            foreach (var group in data.MeasurementSummaryGroupData)
            {
                group.ResetMarkerModels();
            }
        }

        /// <summary>
        /// fileTuple is replaced only when the user confirms. A cancelled or closed dialog (null or
        /// false) leaves it untouched and returns false.
        /// </summary>
        public bool LoadDatabase(ref Tuple<string, string> fileTuple)
        {
            var dialog = new OpenFileDialog
            {
                Multiselect = false,
                Filter = "MelreTec Database|*.db",
                Title = "Please select database file(s) to import"
            };
            bool? result = dialog.ShowDialog();
            if (result != null && (bool)result)
            {
                fileTuple = new Tuple<string, string>(Path.GetFileNameWithoutExtension(dialog.FileName), dialog.FileName);
                return true;
            }
            else
                return false;
        }

        /// <summary>
        /// The out list is always created, so it is empty, not null, when the dialog is cancelled.
        /// The filter also accepts Excel files under the database label.
        /// </summary>
        public bool LoadMultipleDatabase(out List<Tuple<string, string>> databases)
        {
            OpenFileDialog ofDialog = new()
            {
                Multiselect = true,
                Filter = "MelreTec Database|*.db;*.xlsx;*.xls",
                Title = "Please select database file(s) to import"
            };
            bool? result = ofDialog.ShowDialog();
            databases = new List<Tuple<string, string>>();
            if (result != null && (bool)result)
            {
                foreach (string filename in ofDialog.FileNames)
                {
                    var fileTuple = new Tuple<string, string>(Path.GetFileNameWithoutExtension(filename), filename);
                    databases.Add(fileTuple);
                }
                return true;
            }
            else
                return false;
        }
        /// <summary>
        /// Copying does not overwrite, so an existing destination file throws. That error, and any
        /// failure in GrantAccess, is shown in an error dialog instead of being passed to the
        /// caller.
        /// </summary>
        public void CopyFile(string pFileName, string source, string destination)
        {
            string fileName = pFileName;
            string sourcePath = source;
            string targetPath = destination;
            string sourceFile = System.IO.Path.Combine(sourcePath, fileName);
            string destFile = System.IO.Path.Combine(targetPath, fileName);
            if (!Directory.Exists(targetPath))
            {
                Directory.CreateDirectory(targetPath);
            }
            try
            {
                System.IO.File.Copy(sourceFile, destFile, false);
                GrantAccess(destFile);
            }
            catch (Exception ex)
            {
                new DialogService().ShowErrorMessage("Could not copy '" + destFile + "': " + ex.Message);
            }
        }

        private void GrantAccess(string fullPath)
        {
            DirectoryInfo dInfo = new DirectoryInfo(fullPath);
            System.Security.AccessControl.DirectorySecurity dSecurity = dInfo.GetAccessControl();
            // The rule allows full control to the well-known world SID, with object and container
            // inheritance but no further propagation. It takes effect only once SetAccessControl
            // writes it back.
            dSecurity.AddAccessRule(new System.Security.AccessControl.FileSystemAccessRule(new System.Security.Principal.SecurityIdentifier(System.Security.Principal.WellKnownSidType.WorldSid, null), System.Security.AccessControl.FileSystemRights.FullControl, System.Security.AccessControl.InheritanceFlags.ObjectInherit | System.Security.AccessControl.InheritanceFlags.ContainerInherit, System.Security.AccessControl.PropagationFlags.NoPropagateInherit, System.Security.AccessControl.AccessControlType.Allow));
            dInfo.SetAccessControl(dSecurity);
        }
    }
}
