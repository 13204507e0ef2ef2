using Caliburn.Micro;
using MelreTec.Events;
using MelreTec.Model;
using MelreTec.Services;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Input;

namespace MelreTec.ViewModel
{
    public class ManualDataEntryModalViewModel : ViewAware
    {
        private readonly IEventAggregator _eventAggregator;
        private readonly bool _appendMode;
        private string _manualJobName = "";
        private ManualEntryRow _selectedRow;
        private ManualEntryRow _removedRow;
        private int _removedRowIndex;
        private bool _shouldAppendData;
        private bool _suspendValidation;

        // A header must contain a known spreadsheet name, and be text rather than a number
        private static readonly Regex HeaderWord =
            new Regex(@"\b(sample|name|run|id|temp|temperature|shear|rate|visc|viscosity|std|stdev|dev|deviation)\b",
                RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        private static readonly Dictionary<string, string[]> ColumnHeaders = new Dictionary<string, string[]>
        {
            ["SampleName"] = new[] { "sample", "name", "sample name" },
            ["RunId"] = new[] { "run", "id", "run id", "runid" },
            ["Temperature"] = new[] { "temp", "temperature" },
            ["ShearRate"] = new[] { "rate", "shear", "shear rate", "shearrate" },
            ["Viscosity"] = new[] { "visc", "viscosity" },
            ["StdDev"] = new[] { "std", "stdev", "stddev", "std dev", "deviation", "std deviation", "standard deviation" },
        };
        private static readonly HashSet<string> TextColumns = new HashSet<string> { "SampleName", "RunId" };

        public ObservableCollection<ManualEntryRow> Rows { get; }

        public ManualEntryRow SelectedRow
        {
            get => _selectedRow;
            set
            {
                if (_selectedRow == value) return;
                _selectedRow = value;
                NotifyOfPropertyChange(nameof(SelectedRow));
                NotifyRowTargetChanged();
            }
        }

        /// <summary>
        /// The only remaining row cannot be removed while it is blank, so the grid always has a row
        /// to type in.
        /// </summary>
        public bool CanRemoveRow => SelectedRow != null
                                     && Rows.Contains(SelectedRow)
                                     && (Rows.Count > 1 || !SelectedRow.IsBlank);

        public string SelectedRowText
        {
            get
            {
                if (SelectedRow != null && Rows.Contains(SelectedRow))
                {
                    if (SelectedRow.IsBlank)
                        return CanRemoveRow ? $"Row {Rows.IndexOf(SelectedRow) + 1} (empty)"
                                            : "One empty row is kept for data entry";

                    var label = $"Row {Rows.IndexOf(SelectedRow) + 1} · {(string.IsNullOrWhiteSpace(SelectedRow.SampleName) ? "Unnamed sample" : SelectedRow.SampleName)}";
                    return string.IsNullOrWhiteSpace(SelectedRow.RunId) ? label : label + $" · Run {SelectedRow.RunId}";
                }
                return "Select a cell to choose a row";
            }
        }

        public bool CanUndoRemoveRow => _removedRow != null;

        private void NotifyRowTargetChanged()
        {
            NotifyOfPropertyChange(nameof(CanRemoveRow));
            NotifyOfPropertyChange(nameof(SelectedRowText));
        }

        public string ManualJobName
        {
            get => _manualJobName;
            set
            {
                if (value == null) value = "";
                if (_manualJobName == value) return;
                _manualJobName = value;
                NotifyOfPropertyChange(nameof(ManualJobName));
                UpdateValidation();
            }
        }

        public bool ShouldAppendData
        {
            get => _shouldAppendData;
            set
            {
                _shouldAppendData = value;
                NotifyOfPropertyChange(nameof(ShouldAppendData));
            }
        }

        public bool CanShowAppendOption => _appendMode;

        public bool DataSubmitted { get; private set; }

        public string ValidationMessage { get; private set; }

        public bool HasValidationMessage => ValidationMessage != null;

        public bool CanProceed => ValidationMessage == null;

        public string RowCountText
        {
            get
            {
                var n = ContentRows.Count();
                return n == 1 ? "1 row" : $"{n} rows";
            }
        }

        public ICommand PasteClicked => CommandCache.GetOrCreate(this, nameof(PasteClicked),
            new Action<object>(_ => PasteFromClipboard()));

        public ICommand CancelClicked => CommandCache.GetOrCreate(this, nameof(CancelClicked),
            new Action<object>(_ => Close()));

        public ICommand ProceedClicked => CommandCache.GetOrCreate(this, nameof(ProceedClicked),
            new Action<object>(_ => Proceed()));

        public ManualDataEntryModalViewModel(IEventAggregator eventAggregator)
            : this(eventAggregator, false)
        {
        }

        public ManualDataEntryModalViewModel(IEventAggregator eventAggregator, bool appendMode)
        {
            _eventAggregator = eventAggregator;
            _appendMode = appendMode;
            _shouldAppendData = false;
            Rows = new ObservableCollection<ManualEntryRow>();
            // Subscribed before the first row is added, so that row's PropertyChanged is hooked
            // too.
            Rows.CollectionChanged += OnRowsChanged;
            EnsureEmptyRowExists();
            UpdateValidation();
        }

        /// <summary>Rows the user has put data into. The trailing empty row is just a guide.</summary>
        private IEnumerable<ManualEntryRow> ContentRows => Rows.Where(r => !r.IsBlank);

        private void OnRowsChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // Removed rows are unhooked, so a deleted row held for undo raises nothing.
            // Reinserting it hooks it again through NewItems.
            if (e.OldItems != null)
                foreach (ManualEntryRow row in e.OldItems) row.PropertyChanged -= OnRowChanged;
            if (e.NewItems != null)
                foreach (ManualEntryRow row in e.NewItems) row.PropertyChanged += OnRowChanged;
            UpdateValidation();
        }

        private void OnRowChanged(object sender, PropertyChangedEventArgs e)
        {
            // A cell change always raises IsBlank, so validation runs after each edit; other
            // property names are ignored.
            if (e.PropertyName == nameof(ManualEntryRow.IsBlank) || e.PropertyName == nameof(ManualEntryRow.HasErrors))
                UpdateValidation();
        }

        private void UpdateValidation()
        {
            // Set while a paste is writing cells. PasteText calls this once when it is done.
            if (_suspendValidation) return;

            // Only the last row can be the spare, and only while blank; a blank row in the middle
            // is not spare.
            for (int i = 0; i < Rows.Count; i++)
                Rows[i].IsSpare = i == Rows.Count - 1 && Rows[i].IsBlank;

            ValidationMessage = ComputeValidationMessage();
            NotifyOfPropertyChange(nameof(ValidationMessage));
            NotifyOfPropertyChange(nameof(HasValidationMessage));
            NotifyOfPropertyChange(nameof(CanProceed));
            NotifyOfPropertyChange(nameof(RowCountText));
            NotifyRowTargetChanged();
        }

        private string ComputeValidationMessage()
        {
            // The first failure wins, in this order: job name, then at least one filled row, then
            // cell errors.
            if (string.IsNullOrWhiteSpace(ManualJobName))
                return "Job name required";

            var content = ContentRows.ToList();
            if (content.Count == 0)
                return "Enter at least one row";

            var erroredRows = content.Where(r => r.HasErrors).ToList();
            if (erroredRows.Count == 0)
                return null;

            // True when every error in every errored row sits in the Run ID column, so the message
            // can point at that column alone.
            var onlyRunIdIssues = erroredRows.All(r => r.CellErrors.Keys.All(c => c == nameof(ManualEntryRow.RunId)));
            var countText = erroredRows.Count == 1 ? "1 row" : $"{erroredRows.Count} rows";

            if (onlyRunIdIssues)
                return erroredRows.Count == 1 ? "1 row needs a Run ID" : countText + " need a Run ID";

            return erroredRows.Count == 1 ? "1 row has invalid cells" : countText + " have invalid cells";
        }

        private void EnsureEmptyRowExists()
        {
            // True when the grid is empty or its last row has content.
            if (SpareRowIndex >= Rows.Count)
                Rows.Add(new ManualEntryRow());
        }

        /// <summary>Appends an empty row and returns it, for the view to put the caret in.</summary>
        public ManualEntryRow AddRow()
        {
            var row = new ManualEntryRow();
            Rows.Add(row);
            return row;
        }

        private void Proceed()
        {
            // Nothing is published while a validation message stands.
            if (!CanProceed)
                return;

            var data = ContentRows.Select(entry =>
            {
                var row = entry.ToMeasurementProcessedData();
                row.CustomName = ManualJobName;
                // A row whose ID is empty takes the job name, so the segment grouping below has an
                // ID to key on.
                if (string.IsNullOrEmpty(row.ID))
                    row.ID = ManualJobName;
                row.IsSelected = true;
                row.State = Common.DataState.Completed;
                // Invariant culture keeps "/" and ":" literal under any regional settings. Each
                // row reads Now on its own, so rows in one submit can differ by milliseconds.
                row.DateTime = DateTime.Now.ToString("MM/dd/yy HH:mm:ss.fff", CultureInfo.InvariantCulture);
                row.Priming = 0;
                row.User = Environment.UserName;
                row.Description = "Custom Entry";
                // A shear stress already set and non-zero is kept; otherwise it is derived.
                // Example: 500 mPa·s at 100 1/s gives 500 × 100 / 1000 = 50 Pa.
                if (row.ShearStress_Pa == null || row.ShearStress_Pa == 0)
                    row.ShearStress_Pa = row.Viscosity_mPa_S * row.ShearRate_1_S / 1000; // mPa*s*1/s -> Pa
                return row;
            }).ToList();

            // Segments are sequential within each sample (ID + RunID). The Run ID makes repeats of one
            // sample distinct.
            foreach (var group in data.GroupBy(r => (r.ID, r.RunID)))
            {
                // GroupBy keeps grid order inside each group, so segments count in the order the
                // rows were entered. Example: rows A/1, A/1, A/2 get segments 1, 2, 1.
                var segment = 1;
                foreach (var row in group)
                    row.Segment = segment++;
            }

            if (_shouldAppendData)
                _eventAggregator.PublishOnUIThread(new AppendCustomDataEvent { Data = data });
            else
                _eventAggregator.PublishOnUIThread(new LoadCustomDataEvent { Data = data });

            // Set before closing, so whoever opened the dialog can tell a submit from a cancel
            // once the window is gone.
            DataSubmitted = true;
            Close();
        }

        private void Close()
        {
            this.SafelyCloseWindow();
        }

        /// <summary>First row the paste will write into: the existing empty row, or a fresh one.</summary>
        public int SpareRowIndex => Rows.Count > 0 && Rows[Rows.Count - 1].IsBlank ? Rows.Count - 1 : Rows.Count;

        /// <summary>Parses the clipboard (Excel / Numbers / Google Sheets) and fills rows.</summary>
        public void PasteFromClipboard()
        {
            // Toolbar paste starts in SampleName on the spare row, so it lands below existing
            // data, not over it.
            HandlePaste(nameof(ManualEntryRow.SampleName), startRowIndex: SpareRowIndex);
        }

        /// <summary>
        /// Parses the clipboard. A singleton value is written down its own column from the row being
        /// edited; a block from Excel / Numbers / Sheets fills its own columns across from there.
        /// </summary>
        public void HandlePaste(string columnName = null, int startRowIndex = -1)
        {
            try
            {
                PasteText(System.Windows.Clipboard.GetText(), columnName, startRowIndex);
            }
            catch (Exception ex)
            {
                // Any failure reading the clipboard or writing cells ends as a warning, so the
                // exception does not leave HandlePaste.
                new DialogService().ShowWarning("Paste error", $"Failed to parse clipboard data: {ex.Message}");
            }
        }

        public void PasteText(string clipboardText, string columnName = null, int startRowIndex = -1)
        {
            if (string.IsNullOrWhiteSpace(clipboardText))
                return;

            var lines = SplitLines(clipboardText);
            if (lines.Length == 0)
                return;

            // A negative start, the default, means the first row.
            if (startRowIndex < 0)
                startRowIndex = 0;

            // A single-column paste needs a target column and no tab in any line. A block with
            // tabs, or any paste without a column, is spread across columns.
            var singleColumn = !string.IsNullOrEmpty(columnName) && !lines.Any(l => l.Contains('\t'));
            // Without the flag, every cell written during the paste would recompute validation and
            // raise notifications. One UpdateValidation runs afterwards instead, and finally
            // clears the flag even if a cell assignment throws.
            _suspendValidation = true;
            try
            {
                if (singleColumn)
                    PasteSingleColumn(lines, columnName, startRowIndex);
                else
                    PasteMultiColumn(lines, startRowIndex, columnName);
            }
            finally
            {
                _suspendValidation = false;
            }
            UpdateValidation();
        }

        private static string[] SplitLines(string text)
        {
            // Excel gives CRLF and some sources a lone CR; both become LF. Only spaces are
            // trimmed, not tabs, so a line that starts with an empty cell keeps its leading tab
            // and its values stay in their columns.
            var lines = text.Replace("\r\n", "\n").Replace('\r', '\n')
                            .Split('\n')
                            .Select(l => l.Trim(' '))
                            .ToList();

            // Trailing empty lines are not "extra blank rows to create"; the user has a spare row already.
            while (lines.Count > 0 && lines[lines.Count - 1].Trim().Length == 0)
                lines.RemoveAt(lines.Count - 1);

            return lines.ToArray();
        }

        /// <summary>A header mentions a known spreadsheet name, and has no cell that only parses as a number.</summary>
        private static bool LooksLikeHeader(string[] parts)
            => parts.Any(p => HeaderWord.IsMatch(p)) && !parts.Any(ManualEntryRow.IsNumber);

        /// <summary>Whole-token check, so a sample called "Name 5" stays a sample.</summary>
        private static bool IsColumnHeader(string line, string columnName)
            => columnName != null
            && ColumnHeaders.TryGetValue(columnName, out var headers)
            && headers.Contains(line.Trim(), StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// A text column's values can be words, so only one of its known names counts as a header there.
        /// Everything else keeps the ordinary check, which is what spots numeric headers at all
        /// (Viscosity, StandardDeviation).
        /// </summary>
        private static bool IsSingleColumnHeader(string line, string columnName)
            => TextColumns.Contains(columnName ?? "") ? IsColumnHeader(line, columnName) : LooksLikeHeader(new[] { line });

        /// <summary>Splits on any run of whitespace; empty tokens are dropped.</summary>
        private static string[] Tokenize(string line)
            => Regex.Split(line.Trim(), @"\s+").Where(t => t.Length > 0).ToArray();

        /// <summary>
        /// From Excel, columns are tab-separated and a blank cell keeps its empty column. A line without
        /// a tab is split on whitespace instead.
        /// </summary>
        private static string[] TokenizeMultiColumn(string line)
            => line.Contains('\t')
                ? line.Split('\t').Select(t => t.Trim()).ToArray()
                : Tokenize(line);

        /// <summary>
        /// Drops the columns that are empty in every line at the right edge. A pasted block is padded to
        /// the spreadsheet's full width, so columns off its right edge come along empty; left in, they
        /// would clear the values already in the rows being pasted over. Width comes from the whole block,
        /// since a blank cell in the middle of a column is not the edge.
        /// </summary>
        private static string[][] TrimTrailingEmptyColumns(string[][] tokenizedLines)
        {
            // Width is one past the rightmost non-empty cell in any line. Example: tab-split lines
            // ["A","1","",""] and ["B","2","25",""] give width 3. If every cell is empty, width is
            // 0 and every line becomes empty.
            var width = 0;
            foreach (var parts in tokenizedLines)
            {
                for (var i = parts.Length - 1; i >= 0; i--)
                {
                    if (parts[i].Length > 0) { width = Math.Max(width, i + 1); break; }
                }
            }

            return tokenizedLines.Select(parts => parts.Length > width ? parts.Take(width).ToArray() : parts).ToArray();
        }

        private void EnsureRowCapacity(int requiredCount)
        {
            while (Rows.Count < requiredCount)
                Rows.Add(new ManualEntryRow());
        }

        private void PasteSingleColumn(string[] lines, string columnName, int startRowIndex)
        {
            // Checked only when there is more than one line, so a single pasted word such as
            // "Name" is kept as a value.
            if (lines.Length > 1 && IsSingleColumnHeader(lines[0], columnName))
                lines = lines.Skip(1).ToArray();

            EnsureRowCapacity(startRowIndex + lines.Length);
            for (var i = 0; i < lines.Length; i++)
                Rows[startRowIndex + i].SetCell(columnName, lines[i]);

            EnsureEmptyRowExists();
        }

        private void PasteMultiColumn(string[] lines, int startRowIndex, string startColumnName)
        {
            var columns = ManualEntryRow.ColumnOrder;
            var startColumn = 0;
            if (!string.IsNullOrWhiteSpace(startColumnName))
            {
                var index = Array.IndexOf(columns, startColumnName);
                // An unknown column name falls back to the first column.
                if (index >= 0) startColumn = index;
            }

            // The header line is tokenized like the data, so a number in any of its cells keeps it
            // as data.
            if (lines.Length > 1 && LooksLikeHeader(TokenizeMultiColumn(lines[0])))
                lines = lines.Skip(1).ToArray();

            var tokenizedLines = TrimTrailingEmptyColumns(lines.Select(TokenizeMultiColumn).ToArray());
            for (var i = 0; i < tokenizedLines.Length; i++)
            {
                var parts = tokenizedLines[i];
                // Capacity grows before an empty line is skipped, so a blank line in the block
                // still takes a row and the lines after it stay level with their spreadsheet rows.
                EnsureRowCapacity(startRowIndex + i + 1);
                if (parts.Length == 0)
                    continue;

                var row = Rows[startRowIndex + i];
                for (var j = 0; j < parts.Length; j++)
                {
                    var columnIndex = startColumn + j;
                    // Cells past the last grid column are dropped.
                    if (columnIndex >= columns.Length)
                        break;
                    row.SetCell(columns[columnIndex], parts[j]);
                }
            }

            EnsureEmptyRowExists();
        }

        /// <summary>
        /// Deletes a row, returning false when it is not in the grid or is the only, empty row. Only
        /// the last delete is remembered, so the view can offer it back under the grid.
        /// </summary>
        public bool DeleteRow(ManualEntryRow row)
        {
            // Refuses null, a row not in the grid, and the only row while it is blank.
            var index = row == null ? -1 : Rows.IndexOf(row);
            if (index < 0 || (Rows.Count == 1 && row.IsBlank))
                return false;

            Rows.RemoveAt(index);
            _removedRow = row;
            _removedRowIndex = index;
            // Deleting the only row when it holds data leaves the grid empty, so a fresh row is
            // added.
            if (Rows.Count == 0)
                Rows.Add(new ManualEntryRow());
            NotifyOfPropertyChange(nameof(CanUndoRemoveRow));
            return true;
        }

        /// <summary>Undoes the last delete, back at its old place; only one level, and returns the row so the view can focus it.</summary>
        public ManualEntryRow UndoRemoveRow()
        {
            if (_removedRow == null)
                return null;

            var row = _removedRow;
            // The restored row goes back at its old index but never below the spare empty row, so
            // the spare stays last. Min also keeps the index in range after later deletes.
            // Example: a row removed from index 5, with the grid now at 3 rows and the spare at 2,
            // goes in at 2 and the spare moves to 3.
            Rows.Insert(Math.Min(_removedRowIndex, SpareRowIndex), row);
            _removedRow = null;
            EnsureEmptyRowExists();
            NotifyOfPropertyChange(nameof(CanUndoRemoveRow));
            return row;
        }
    }
}
