/*
 * Keeps a table of per-run analysis parameters for a modal and publishes it through the event
 * aggregator. Row 0 holds column names, row 1 holds units, and each later row is one run. The
 * constructor either reuses a passed table whose shape and runs fit the measurements, filling in
 * missing headers, or rebuilds the table from the measurement summary. It then snapshots the table
 * with CreateClone. On save, PublishParameters clears headers of unused columns, validates axis
 * labels, writes per-row change details to the audit log by diffing against the snapshot,
 * publishes AnalysisParameterEvent and closes the window. SaveClone publishes the snapshot
 * instead.
 */
using Caliburn.Micro;
using CommonServiceLocator;
using DevExpress.Mvvm;
using DevExpress.Xpf.Editors;
using MelreTec.Common;
using MelreTec.Event;
using MelreTec.Model;
using MelreTec.Repositories;
using MelreTec.Services;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows.Controls;
using System.Windows.Input;

namespace MelreTec.ViewModel
{
    public class EnterParametersModalViewModel : ViewAware
    {
        /// <summary>
        /// Index 0 is the column-name row, index 1 the units row, and index 2 onward one row per
        /// run. Several methods index rows 0 and 1 directly, so the list must hold at least two
        /// rows.
        /// </summary>
        public List<AnalysisParameters> AnalysisParameters { get; set; }

        /// <summary>
        /// PublishParameters reads this by the same index as AnalysisParameters, so it must have at
        /// least as many rows. That holds while no rows are added after CreateClone.
        /// </summary>
        public List<AnalysisParameters> AnalysisParametersClone { get; set; }

        private readonly IEventAggregator _eventAggregator;
        private readonly IAuditRepository _auditRepository;

        /// <summary>
        /// Copies each row into a new AnalysisParameters object, so edits made to the bound rows
        /// leave the snapshot as it was when the modal opened.
        /// </summary>
        public void CreateClone()
        {
            AnalysisParametersClone = new List<AnalysisParameters>();
            for (var i = 0; i < AnalysisParameters.Count(); i++)
            {
                var row = AnalysisParameters[i];
                var newRow = new AnalysisParameters
                {
                    ParamId = row.ParamId,
                    ParamName = row.ParamName,
                    Units = row.Units,
                    FirstColumn = row.FirstColumn,
                    SecondColumn = row.SecondColumn,
                    ThirdColumn = row.ThirdColumn,
                    FourthColumn = row.FourthColumn,
                    FifthColumn = row.FifthColumn,
                    FirstColumnNullText = row.FirstColumnNullText,
                    SecondColumnNullText = row.SecondColumnNullText,
                    ThirdColumnNullText = row.ThirdColumnNullText,
                    FifthColumnNullText = row.FifthColumnNullText,
                    FifthColumnMask = row.FifthColumnMask,
                };
                AnalysisParametersClone.Add(newRow);
            }
        }

        /// <summary>
        /// Set false only once the save path begins, and set back to true if label validation
        /// rejects the input.
        /// </summary>
        public bool DoNotSave = true;
        public EnterParametersModalViewModel(IEventAggregator eventAggregator, ICollection<MeasurementSummaryData> summaryData, List<AnalysisParameters> analysisParameters)
        {
            _eventAggregator = eventAggregator;
            _auditRepository = ServiceLocator.Current.GetInstance<IAuditRepository>();

            // A null or empty table falls through to the else branch, and the table is built only
            // from the measurements.
            if (analysisParameters is not null && analysisParameters.Any())
            {
                // Recognize both the older shape (param rows in FirstColumn from index 0)
                // and the standardized shape (header rows with SecondColumn filled in).
                // Both get missing headers filled via FillMissingHeaders, preserving any
                // user-filled values. Anything else - including a run-set change - gets
                // the row table rebuilt from the measurements.
                bool standardizedShape = analysisParameters.Count >= 2
                    && !string.IsNullOrEmpty(analysisParameters[0].SecondColumn)
                    && !string.IsNullOrEmpty(analysisParameters[1].SecondColumn);

                // Only computed for tables not in the standardized shape. It is true when the
                // stored run rows list exactly the runs in summaryData, in the same order.
                bool legacyTableMatchesRuns = false;
                if (!standardizedShape)
                {
                    // Each distinct run becomes "RunID - Job ID", for example RunID 3 and ID "7"
                    // give "3 - Job 7", which is the tail of a CreateRunRow label.
                    var distinctRunRows = (from p in summaryData
                                           select p.RunID.ToString() + " - Job " + p.ID).Distinct().ToList();
                    var storedRunRows = (from a in analysisParameters
                                         where a.FirstColumn != null
                                         select a.FirstColumn).ToList();
                    // Number of stored run rows after the two header rows. If fewer than two rows
                    // have FirstColumn set, this is negative and Take below yields nothing.
                    var run_count_diff = storedRunRows.Count - 2;
                    for (int i = 2; i < storedRunRows.Count; i++)
                    {
                        var run_text_index = storedRunRows[i].IndexOf("- Run ");
                        if (run_text_index >= 0)
                        {
                            // Drops the sample-name prefix, so "S - Run 3 - Job 7" becomes "- Run
                            // 3 - Job 7".
                            storedRunRows[i] = storedRunRows[i].Substring(run_text_index);
                        }
                    }
                    // Removing "- Run " turns "- Run 3 - Job 7" into "3 - Job 7", matching the
                    // distinctRunRows format. The header rows, "Name" and "Units", pass through
                    // unchanged and are skipped next.
                    var strippedRunRows = (from d in storedRunRows
                                     select d.Replace("- Run ", "")).ToList();
                    var cleanedList2 = strippedRunRows.Skip(2).Take(run_count_diff).ToList();
                    var runsMatchExactly = distinctRunRows.SequenceEqual(cleanedList2);

                    // The row count check also rejects tables whose extra rows have a null
                    // FirstColumn, because those rows were filtered out of storedRunRows.
                    legacyTableMatchesRuns = distinctRunRows.Count + 2 == analysisParameters.Count && runsMatchExactly;
                }

                // On this path the stored values entered by the user are kept as they are; only
                // blank header cells are filled.
                if (standardizedShape || legacyTableMatchesRuns)
                {
                    AnalysisParameters = analysisParameters;
                    FillMissingHeaders();
                }
                else
                {
                    // Any mismatch, such as a run added, removed or reordered, discards the stored
                    // table and its values.
                    ResetTable(summaryData);
                }
            }
            else
            {
                ResetTable(summaryData);
            }

            InfoText = "All columns are optional. Concentrations are used for intrinsic viscosity (IV) analysis, which needs one run at 0 plus at least 2 more runs for Huggins & Kraemer, or exactly 1 more for a single-point analysis.";

            // Runs after the table is final, so the snapshot is the baseline for the audit diff
            // and for SaveClone.
            CreateClone();

        }

        /// <summary>
        /// Both callers guarantee at least two rows. An empty name cell decides the case, and then
        /// both the name and its unit are overwritten with defaults. The custom column's null texts
        /// are always reset.
        /// </summary>
        private void FillMissingHeaders()
        {
            var headerMetadata = AnalysisParameters[0];
            var headerData = AnalysisParameters[1];
            if (string.IsNullOrEmpty(headerMetadata.SecondColumn))
            {
                headerMetadata.SecondColumn = "Concentration";
                headerData.SecondColumn = "mg/mL";
            }
            if (string.IsNullOrEmpty(headerMetadata.ThirdColumn))
            {
                headerMetadata.ThirdColumn = "Ionic Strength";
                headerData.ThirdColumn = "mM";
            }
            if (string.IsNullOrEmpty(headerMetadata.FourthColumn))
            {
                headerMetadata.FourthColumn = "pH";
                headerData.FourthColumn = "-";
            }

            headerMetadata.FifthColumnNullText = "Custom Parameter";
            headerData.FifthColumnNullText = "e.g. volume";
        }

        /// <summary>
        /// Appends to the existing AnalysisParameters, so ResetTable creates the header rows first.
        /// A null summaryData leaves only the header rows.
        /// </summary>
        public void CreateAnalysisParameterRows(ICollection<MeasurementSummaryData> summaryData)
        {
            if (summaryData is not null)
            {
                // Distinct on an anonymous type compares RunID, SampleName and ID by value. Two
                // measurements from the same run collapse into one row, and rows follow the order
                // of first appearance.
                var list = (from p in summaryData
                            select new { Run = p.RunID, p.SampleName, p.ID }).Distinct().ToList();

                foreach (var row in list)
                {
                    int run = row.Run;
                    string name = row.SampleName;
                    string jobId = row.ID;

                    AnalysisParameters.Add(CreateRunRow(name, run, jobId));
                }
            }
        }

        /// <summary>
        /// Composite run label for one experiment - <c>"{sample} - Run {run} - Job {jobId}"</c>.
        /// </summary>
        public static AnalysisParameters CreateRunRow(string sampleName, int runId, string jobId)
        {
            // Example: sample "S", run 3, job "7" gives "S - Run 3 - Job 7". The constructor's
            // legacy check depends on the " - Run " and " - Job " separators in this format.
            return new AnalysisParameters
            {
                FirstColumn = $"{sampleName} - Run {runId} - Job {jobId}",
                FifthColumnMask = MaskType.RegEx
            };
        }
        /// <summary>
        /// The command comes from CommandCache, keyed by this instance and the property name, and
        /// runs the whole save path.
        /// </summary>
        public ICommand ContinueClicked
        {
            get
            {
                return CommandCache.GetOrCreate(this, nameof(ContinueClicked),
                    new Action<object>(_ =>
                    {
                        PublishParameters();
                    }));
            }
        }

        public ICommand LeftArrowClicked
        {
            get
            {
                return CommandCache.GetOrCreate(this, nameof(LeftArrowClicked),
                    new Action<object>(_ =>
                    {
                        OnLeftArrowClicked();
                    }));
            }
        }
        public ICommand RightArrowClicked
        {
            get
            {
                return CommandCache.GetOrCreate(this, nameof(RightArrowClicked),
                    new Action<object>(_ =>
                    {
                        OnRightArrowClicked();
                    }));
            }
        }

        public string InfoText { get; set; }

        public bool ShowPHColumn { get; set; }
        
        public bool ShowIonicStrengthColumn { get; set; }
        /// <summary>
        /// Changed only by the arrow commands in steps of one. It is not clamped here, and
        /// AdjustForAddRemoveColumns ignores values outside 0 to 3.
        /// </summary>
        public int NumColumnsShowing { get; set; }

        /// <summary>
        /// The order matters. Header clearing happens before validation, so names of columns left
        /// empty are not checked. The audit diff and the publish happen only after validation
        /// passes. Closing comes last.
        /// </summary>
        private void PublishParameters()
        {
            _auditRepository.AddAuditEvent("SaveClicked", Environment.UserName,
                "User clicked save on edit additional parameters window");
            DoNotSave = false;

            // This mutates the live table even when validation then fails and the window stays
            // open.
            ClearHeadersOfEmptyColumns(AnalysisParameters);

            // Validate the custom axis parameter labels, if any, before saving.
            if (!TryValidateAxisParameterLabels(out string labelError))
            {
                var dialogService = new DialogService();
                // Returns without publishing or closing, so the user can correct the labels and
                // save again.
                dialogService.ShowError("Axis label error", labelError, null);
                DoNotSave = true;
                _auditRepository.AddAuditEvent("NotSaved", Environment.UserName,
                    "User entered info on the edit additional parameters window",
                    "Info not saved (invalid axis labels)");
                return;
            }
            var detailsOfAnalysisParameterChanges = new List<string>();
            // Starts at 2 to skip the header rows. Each run row is compared with the snapshot row
            // at the same index.
            for (int n = 2; n < AnalysisParameters.Count; n++)
            {
                var row = AnalysisParameters[n];
                string firstColumn = row.FirstColumn;
                List<string> changeItems = new List<string>();
                
                // String inequality is ordinal, so null versus an empty string counts as a change
                // and is logged as "null → ".
                if (row.SecondColumn != AnalysisParametersClone[n].SecondColumn)
                {
                    changeItems.Add($"Concentration: {AnalysisParametersClone[n].SecondColumn??"null"} → {row.SecondColumn??"null"} mg/mL");
                }
                
                if (row.ThirdColumn != AnalysisParametersClone[n].ThirdColumn)
                {
                    changeItems.Add($"Ionic Strength: {AnalysisParametersClone[n].ThirdColumn??"null"} → {row.ThirdColumn??"null"} mM");
                }

                if (row.FourthColumn != AnalysisParametersClone[n].FourthColumn)
                    changeItems.Add("pH: " + (AnalysisParametersClone[n].FourthColumn??"null") + " → " + (row.FourthColumn??"null"));
                

                if (row.FifthColumn !=  AnalysisParametersClone[n].FifthColumn)
                    changeItems.Add("Custom Parameter: " + (AnalysisParametersClone[n].FifthColumn??"null") + " → " + (row.FifthColumn??"null"));

                if(changeItems.Any())
                    detailsOfAnalysisParameterChanges.Add(firstColumn + ": " + string.Join(", ", changeItems));            
            }

            // All changed rows go into one ParametersUpdated event, separated by newlines. No
            // event is written when nothing changed.
            if(detailsOfAnalysisParameterChanges.Any())
                _auditRepository.AddAuditEvent("ParametersUpdated", Environment.UserName, "Updated analysis parameters",
                    string.Join("\n", detailsOfAnalysisParameterChanges)
                );
            
            
            // Publishes the live list instance, not a copy, so subscribers see any later edits to
            // these rows.
            _eventAggregator.PublishOnUIThread(new AnalysisParameterEvent()
            {
                AnalysisParameters = AnalysisParameters
            });
            _auditRepository.AddAuditEvent("Saved", Environment.UserName,
                "User entered info on the edit additional parameters window", "info saved (valid)");
            CloseWindow();

        }

        /// <summary>
        /// Publishes the snapshot taken when the modal opened, which discards edits made since.
        /// AnalysisParameters then becomes the same list as AnalysisParametersClone, so later edits
        /// change both.
        /// </summary>
        public void SaveClone()
        {
            AnalysisParameters = AnalysisParametersClone;
            ClearHeadersOfEmptyColumns(AnalysisParameters);            
            _eventAggregator.PublishOnUIThread(new AnalysisParameterEvent()
            {
                AnalysisParameters = AnalysisParameters
            });
        }

        private void OnRightArrowClicked()
        {
            NumColumnsShowing = NumColumnsShowing + 1;
            AdjustForAddRemoveColumns();
        }

        private void OnLeftArrowClicked()
        {
            NumColumnsShowing = NumColumnsShowing - 1;
            AdjustForAddRemoveColumns();
        }
        
        /// <summary>
        /// Counts 2 and 3 give the same result. Change notifications are raised even when nothing
        /// changed.
        /// </summary>
        public void AdjustForAddRemoveColumns()
        {
            if (NumColumnsShowing == 0)
            {
                ShowIonicStrengthColumn = false;
                ShowPHColumn = false;
            }

            if (NumColumnsShowing == 1)
            {
                ShowIonicStrengthColumn = true;
                ShowPHColumn = false;
            }

            if (NumColumnsShowing == 2)
            {
                ShowIonicStrengthColumn = true;
                ShowPHColumn = true;
            }

            if (NumColumnsShowing == 3)
            {
                ShowIonicStrengthColumn = true;
                ShowPHColumn = true;
            }

            NotifyOfPropertyChange(nameof(ShowIonicStrengthColumn));
            NotifyOfPropertyChange(nameof(ShowPHColumn));
        }
        private void CloseWindow()
        {
            ViewAwareExtensions.SafelyCloseWindow(this);
        }
        
        /// <summary>
        /// Needs at least two rows. A column's name and unit are cleared when no run row has a
        /// non-null value, and an empty string counts as a value. Example: if every run's
        /// FourthColumn is null, row 0's "pH" and row 1's "-" become null.
        /// </summary>
        public static void ClearHeadersOfEmptyColumns(List<AnalysisParameters> analysisParameters)
        {
            bool AnyRunHas(Func<AnalysisParameters, string> column) =>
                analysisParameters.Skip(2).Any(p => column(p) != null);

            if (!AnyRunHas(p => p.SecondColumn))
            {
                analysisParameters[0].SecondColumn = null;
                analysisParameters[1].SecondColumn = null;
            }
            if (!AnyRunHas(p => p.ThirdColumn))
            {
                analysisParameters[0].ThirdColumn = null;
                analysisParameters[1].ThirdColumn = null;
            }
            if (!AnyRunHas(p => p.FourthColumn))
            {
                analysisParameters[0].FourthColumn = null;
                analysisParameters[1].FourthColumn = null;
            }
            // The custom column is cleared when its name cell is empty even if runs have values,
            // because a value without a name cannot label an axis.
            if (analysisParameters[0].FifthColumn == null || !AnyRunHas(p => p.FifthColumn))
            {
                analysisParameters[0].FifthColumn = null;
                analysisParameters[1].FifthColumn = null;
            }
        }

        /// <summary>
        /// Validates user-authored custom-parameter axis labels before persistence.
        /// 
        /// Header-column names (AnalysisParameters[0]) and units (AnalysisParameters[1]) combine into
        /// the axis label "Name (Units)".
        /// 
        /// Returns false with <paramref name="errorMessage"/> set when:
        ///   - any custom name or units contains a comma
        ///   - any combined "Name (Units)" string collides with a known built-in axis title
        ///   - any two custom axes have the same combined "Name (Units)" string
        /// </summary>
        private bool TryValidateAxisParameterLabels(out string errorMessage)
        {
            errorMessage = null;
            // With fewer than two rows there is no name/unit pair to check, so validation passes.
            if (AnalysisParameters == null || AnalysisParameters.Count < 2)
                return true;

            // Returns the trimmed cell, or null when the row does not exist. Trimming means " pH "
            // and "pH" form the same label.
            string ReadColumnName(int rowIndex, Func<AnalysisParameters, string> selector)
            {
                if (AnalysisParameters.Count <= rowIndex)
                    return null;
                var col = selector(AnalysisParameters[rowIndex]);
                return col is null ? null : col.Trim();
            }

            // Pairs of (name, units) for each configurable column. Columns missing either
            // a name or units are skipped.
            var pairs = new List<(string Name, string Units, string Label)>
            {
                (ReadColumnName(0, p => p.SecondColumn), ReadColumnName(1, p => p.SecondColumn), "Concentration"),
                (ReadColumnName(0, p => p.ThirdColumn),  ReadColumnName(1, p => p.ThirdColumn),  "Ionic Strength"),
                (ReadColumnName(0, p => p.FourthColumn), ReadColumnName(1, p => p.FourthColumn), "pH"),
                (ReadColumnName(0, p => p.FifthColumn),  ReadColumnName(1, p => p.FifthColumn),  "Custom Parameter"),
            };

            // Built-in axis titles that a custom column must not render to.
            var builtInAxisTitles = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                "Chip Temperature (C)",
                "App. Shear Rate (1/s)",
                "Viscosity (mPa-S)",
                "True Shear Rate (1/s)",
                "True Viscosity (mPa-S)",
                "Inverse Kelvin (1/K)",
                "Segment # ()",
                "Segment #",
                "Flow Rate (ul/min)",
                "Processed Viscosity (mPa-S)",
                "Shear Stress (Pa)",
                "Sample Name",
            };
            // Also reject the display-name variant of every built-in axis title.
            builtInAxisTitles.UnionWith(builtInAxisTitles
                .Select(MelreTec.Common.AxisDisplayNames.ToDisplayName)
                .ToList());

            // The comparison ignores case, so "PH (-)" and "pH (-)" count as duplicates. Columns
            // are checked in order, and the first failure wins.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var (name, units, label) in pairs)
            {
                bool hasName = !string.IsNullOrWhiteSpace(name);
                bool hasUnits = !string.IsNullOrWhiteSpace(units);

                // A column needs both a name and units to form an axis label; one without either
                // is not checked.
                if (!hasName || !hasUnits)
                    continue;

                if (name.Contains(",", StringComparison.Ordinal) || units.Contains(",", StringComparison.Ordinal))
                {
                    errorMessage = $"{label} axis name and units cannot contain commas.";
                    return false;
                }

                // Example: name "Viscosity" with units "mPa-S" gives "Viscosity (mPa-S)", which is
                // rejected as a built-in title regardless of case.
                var combined = $"{name} ({units})";
                if (builtInAxisTitles.Contains(combined))
                {
                    errorMessage = $"{combined} conflicts with a built-in axis. Choose a unique custom axis label.";
                    return false;
                }

                if (!seen.Add(combined))
                {
                    errorMessage = $"Duplicate custom axis label detected: {combined}. Axis labels must be unique.";
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Builds new header rows and then adds run rows, dropping any table that was passed in.
        /// </summary>
        private void ResetTable(ICollection<MeasurementSummaryData> summaryData)
        {
            AnalysisParameters = CreateHeaderRows();
            CreateAnalysisParameterRows(summaryData);
        }

        /// <summary>
        /// The custom column gets only null texts and no name, so ClearHeadersOfEmptyColumns clears
        /// that column unless the user types a name.
        /// </summary>
        public static List<AnalysisParameters> CreateHeaderRows()
        {
            var headers = new List<AnalysisParameters>();
            headers.Add(new AnalysisParameters
            {
                ParamId = "Param1",
                FirstColumn = "Name",
                SecondColumn = "Concentration",
                ThirdColumn = "Ionic Strength",
                FourthColumn = "pH",
                FifthColumnNullText = "Custom Parameter",
                FifthColumnMask = MaskType.None
            });
            headers.Add(new AnalysisParameters
            {
                FirstColumn = "Units",
                SecondColumn = "mg/mL",
                ThirdColumn = "mM",
                FourthColumn = "-",
                FifthColumnNullText = "e.g. volume",
                FifthColumnMask = MaskType.None
            });
            return headers;
        }
    }
}
