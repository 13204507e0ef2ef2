using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Microsoft.Win32;
using Newtonsoft.Json;
using MelreTec.Common;
using MelreTec.Model;
using GaldeBex;

namespace MelreTec.Services {
    public partial class FileReadWriteService {

        /// <summary>
        /// Writes a flat summary of the per-series model fits to the ModelFitData table, one row per fitted parameter of each series.
        /// </summary>
        private static void WriteModelFitTable(SQLiteConnection connection, List<MeasurementSummaryGroupData> groups) {
            // CREATE TABLE has no IF NOT EXISTS, so this throws if the table already exists. The
            // connection must point at a database without ModelFitData.
            using (var cmd = new SQLiteCommand(@"CREATE TABLE ModelFitData (SeriesID INT, SeriesName TEXT(50), Model TEXT(50), Convergence TEXT(50), RSquared TEXT(50), ParamIndex INT, ParamName TEXT(50), ParamValue TEXT(50))", connection)) {
                cmd.ExecuteNonQuery();
            }

            using (var cmd = new SQLiteCommand(@"INSERT INTO ModelFitData (SeriesID, SeriesName, Model, Convergence, RSquared, ParamIndex, ParamName, ParamValue) values (@seriesId, @seriesName, @model, @convergence, @rSquared, @paramIndex, @paramName, @paramValue)", connection)) {
                // All rows go in one transaction. If an insert throws, the transaction is disposed
                // uncommitted and none of them are kept, while the table created above remains.
                using (var transaction = connection.BeginTransaction()) {
                    var pSeriesId = cmd.Parameters.Add("@seriesId", System.Data.DbType.Int32);
                    var pSeriesName = cmd.Parameters.Add("@seriesName", System.Data.DbType.String);
                    var pModel = cmd.Parameters.Add("@model", System.Data.DbType.String);
                    var pConvergence = cmd.Parameters.Add("@convergence", System.Data.DbType.String);
                    var pRSquared = cmd.Parameters.Add("@rSquared", System.Data.DbType.String);
                    var pParamIndex = cmd.Parameters.Add("@paramIndex", System.Data.DbType.Int32);
                    var pParamName = cmd.Parameters.Add("@paramName", System.Data.DbType.String);
                    var pParamValue = cmd.Parameters.Add("@paramValue", System.Data.DbType.String);

                    for (int groupIndex = 0; groupIndex < groups.Count; groupIndex++) {
                        var group = groups[groupIndex];
                        var fit = SummarizeModelFit(group.ModelFittingData);
                        if (fit == null) {
                            continue;
                        }
                        // SeriesID is the group's position in the list, not its SeriesId. Skipped
                        // groups leave gaps, e.g. with group 1 unfit, rows carry 0 and 2.
                        pSeriesId.Value = groupIndex;
                        pSeriesName.Value = group.GroupName;
                        pModel.Value = fit.Model;
                        pConvergence.Value = fit.Convergence;
                        pRSquared.Value = fit.RSquared;

                        // Each parameter is one row that repeats the series columns, so a fit with
                        // no parameters writes nothing for its series.
                        for (int paramIndex = 0; paramIndex < fit.Parameters.Count; paramIndex++) {
                            pParamIndex.Value = paramIndex;
                            pParamName.Value = fit.Parameters[paramIndex].Name;
                            pParamValue.Value = fit.Parameters[paramIndex].Value;
                            cmd.ExecuteNonQuery();
                        }
                    }
                    transaction.Commit();
                }
            }
        }

        /// <summary>
        /// Writes the report document info and the captured chart snapshots (the same <see cref="ReportChartData"/> the report generator draws)
        /// as low-level chart, series and point tables.
        /// </summary>
        internal static void WriteReportSchemaV2Tables(SQLiteConnection connection, ReportType reportType, IReadOnlyList<ReportChartData> capturedCharts) {
            using (var cmd = new SQLiteCommand(@"CREATE TABLE ReportDocInfo (SchemaVersion INT, ReportType TEXT(50), CreatedUtc TEXT(50), AppVersion TEXT(50))", connection)) {
                cmd.ExecuteNonQuery();
            }

            using (var cmd = new SQLiteCommand(@"INSERT INTO ReportDocInfo (SchemaVersion, ReportType, CreatedUtc, AppVersion) values (@schemaVersion, @reportType, @createdUtc, @appVersion)", connection)) {
                string appVersion = AppVersionInfo.GetInformationalVersion();
                // The constant 2 marks this table layout.
                cmd.Parameters.Add("@schemaVersion", System.Data.DbType.Int32).Value = 2;
                cmd.Parameters.Add("@reportType", System.Data.DbType.String).Value = reportType.ToString();
                // Round-trip "o" format of a UTC time, ending in "Z" and independent of the
                // machine's culture.
                cmd.Parameters.Add("@createdUtc", System.Data.DbType.String).Value = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture);
                cmd.Parameters.Add("@appVersion", System.Data.DbType.String).Value = appVersion;
                cmd.ExecuteNonQuery();
            }

            // The chart tables are always created, even when no charts were captured.
            using (var cmd = new SQLiteCommand(@"CREATE TABLE ReportCharts (ChartId INT, Slot TEXT(1), Title TEXT(255), XAxisTitle TEXT(255), YAxisTitle TEXT(255), XLog INT, YLog INT, XMin REAL, XMax REAL, YMin REAL, YMax REAL, AutoScale INT)", connection)) {
                cmd.ExecuteNonQuery();
            }
            using (var cmd = new SQLiteCommand(@"CREATE TABLE ReportChartSeries (ChartId INT, SeriesIndex INT, SeriesName TEXT(255), ColorArgb INT, MarkerSize INT, MarkerKind TEXT(50), LineThickness INT, IsLine INT, ShowErrorbar INT, ShowRegressionLine INT)", connection)) {
                cmd.ExecuteNonQuery();
            }
            using (var cmd = new SQLiteCommand(@"CREATE TABLE ReportChartPoints (ChartId INT, SeriesIndex INT, PointIndex INT, X REAL, Y REAL, ErrorValue REAL)", connection)) {
                cmd.ExecuteNonQuery();
            }

            if (capturedCharts == null) {
                return;
            }

            using (var transaction = connection.BeginTransaction()) {
                const string chartSql = @"INSERT INTO ReportCharts (ChartId, Slot, Title, XAxisTitle, YAxisTitle, XLog, YLog, XMin, XMax, YMin, YMax, AutoScale) values (@chartId, @slot, @title, @xAxisTitle, @yAxisTitle, @xLog, @yLog, @xMin, @xMax, @yMin, @yMax, @autoScale)";
                const string seriesSql = @"INSERT INTO ReportChartSeries (ChartId, SeriesIndex, SeriesName, ColorArgb, MarkerSize, MarkerKind, LineThickness, IsLine, ShowErrorbar, ShowRegressionLine) values (@chartId, @seriesIndex, @seriesName, @colorArgb, @markerSize, @markerKind, @lineThickness, @isLine, @showErrorbar, @showRegressionLine)";
                const string pointSql = @"INSERT INTO ReportChartPoints (ChartId, SeriesIndex, PointIndex, X, Y, ErrorValue) values (@chartId, @seriesIndex, @pointIndex, @x, @y, @errorValue)";

                for (int chartIndex = 0; chartIndex < capturedCharts.Count; chartIndex++) {
                    var chart = capturedCharts[chartIndex];
                    if (chart == null) {
                        continue;
                    }

                    using (var cmd = new SQLiteCommand(chartSql, connection)) {
                        // ChartId is the position in capturedCharts. Null charts are skipped but
                        // still use up their index, so ids keep matching list positions.
                        cmd.Parameters.Add("@chartId", System.Data.DbType.Int32).Value = chartIndex;
                        // A missing slot defaults to "A". Nullable flags below count as set only
                        // when true, so null is stored as 0.
                        cmd.Parameters.Add("@slot", System.Data.DbType.String).Value = chart.Slot ?? "A";
                        cmd.Parameters.Add("@title", System.Data.DbType.String).Value = chart.Title ?? string.Empty;
                        cmd.Parameters.Add("@xAxisTitle", System.Data.DbType.String).Value = chart.XAxisTitle ?? string.Empty;
                        cmd.Parameters.Add("@yAxisTitle", System.Data.DbType.String).Value = chart.YAxisTitle ?? string.Empty;
                        cmd.Parameters.Add("@xLog", System.Data.DbType.Int32).Value = chart.XLogarithmic == true ? 1 : 0;
                        cmd.Parameters.Add("@yLog", System.Data.DbType.Int32).Value = chart.YLogarithmic == true ? 1 : 0;
                        // Missing axis limits are stored as NULL rather than 0, so an unset bound
                        // stays distinct from a zero one.
                        cmd.Parameters.Add("@xMin", System.Data.DbType.Double).Value = (object)chart.XMin ?? DBNull.Value;
                        cmd.Parameters.Add("@xMax", System.Data.DbType.Double).Value = (object)chart.XMax ?? DBNull.Value;
                        cmd.Parameters.Add("@yMin", System.Data.DbType.Double).Value = (object)chart.YMin ?? DBNull.Value;
                        cmd.Parameters.Add("@yMax", System.Data.DbType.Double).Value = (object)chart.YMax ?? DBNull.Value;
                        cmd.Parameters.Add("@autoScale", System.Data.DbType.Int32).Value = chart.AutoScale == true ? 1 : 0;
                        cmd.ExecuteNonQuery();
                    }

                    for (int seriesIndex = 0; seriesIndex < chart.Series.Count; seriesIndex++) {
                        var seriesData = chart.Series[seriesIndex];
                        using (var cmd = new SQLiteCommand(seriesSql, connection)) {
                            cmd.Parameters.Add("@chartId", System.Data.DbType.Int32).Value = chartIndex;
                            cmd.Parameters.Add("@seriesIndex", System.Data.DbType.Int32).Value = seriesIndex;
                            cmd.Parameters.Add("@seriesName", System.Data.DbType.String).Value = seriesData.SeriesName ?? string.Empty;
                            cmd.Parameters.Add("@colorArgb", System.Data.DbType.Int32).Value = seriesData.ColorArgb;
                            cmd.Parameters.Add("@markerSize", System.Data.DbType.Int32).Value = seriesData.MarkerSize;
                            cmd.Parameters.Add("@markerKind", System.Data.DbType.String).Value = seriesData.MarkerKind ?? string.Empty;
                            cmd.Parameters.Add("@lineThickness", System.Data.DbType.Int32).Value = seriesData.LineThickness;
                            cmd.Parameters.Add("@isLine", System.Data.DbType.Int32).Value = seriesData.IsLine == true ? 1 : 0;
                            cmd.Parameters.Add("@showErrorbar", System.Data.DbType.Int32).Value = seriesData.ShowErrorbar == true ? 1 : 0;
                            cmd.Parameters.Add("@showRegressionLine", System.Data.DbType.Int32).Value = seriesData.ShowRegressionLine == true ? 1 : 0;
                            cmd.ExecuteNonQuery();
                        }

                        // One point command per series, with parameters rebound for each point.
                        using (var cmd = new SQLiteCommand(pointSql, connection)) {
                            var pChartId = cmd.Parameters.Add("@chartId", System.Data.DbType.Int32);
                            var pSeriesIndex = cmd.Parameters.Add("@seriesIndex", System.Data.DbType.Int32);
                            var pPointIndex = cmd.Parameters.Add("@pointIndex", System.Data.DbType.Int32);
                            var pX = cmd.Parameters.Add("@x", System.Data.DbType.Double);
                            var pY = cmd.Parameters.Add("@y", System.Data.DbType.Double);
                            var pError = cmd.Parameters.Add("@errorValue", System.Data.DbType.Double);

                            for (int pointIndex = 0; pointIndex < seriesData.Points.Count; pointIndex++) {
                                var point = seriesData.Points[pointIndex];
                                pChartId.Value = chartIndex;
                                pSeriesIndex.Value = seriesIndex;
                                pPointIndex.Value = pointIndex;
                                pX.Value = point.X;
                                pY.Value = point.Y;
                                pError.Value = point.ErrorValue;
                                cmd.ExecuteNonQuery();
                            }
                        }
                    }
                }
                transaction.Commit();
            }
        }

        public MeasurementWorkflowData CaptureExportSnapshot(List<MeasurementSummaryData> summary, MeasurementSummaryGroupData selectedGroup) {
            // A null selectedGroup gives an empty group list, never null.
            return this.CaptureExportSnapshot(summary, selectedGroup != null ? new List<MeasurementSummaryGroupData> { selectedGroup }
                                                                             : new List<MeasurementSummaryGroupData>());
        }

        public MeasurementWorkflowData CaptureExportSnapshot(List<MeasurementSummaryData> summary, IEnumerable<MeasurementSummaryGroupData> groups) {
            return new MeasurementWorkflowData {
                MeasurementSummaryData        = summary.Select(FileDataSnapshot.CloneExportSummary).ToList(),
                MeasurementSummaryGroupData   = groups.Select(FileDataSnapshot.CloneExportGroup).ToList()
            };
        }

        public bool ShowSaveSeriesDialog(List<MeasurementSummaryGroupData> groups, out string filePath) {
            filePath = null;
            // Reference groups are rejected before the dialog opens. filePath stays null on every
            // false return.
            if (groups.Any(m => m.IsReference)) {
                new DialogService().ShowErrorMessage("Cannont save a reference series as a new reference file.");
                return false;
            }
            SaveFileDialog saveFileDialog = new SaveFileDialog();
            saveFileDialog.InitialDirectory = GetReferenceDirectory();
            saveFileDialog.RestoreDirectory = true;
            saveFileDialog.Title = "Save reference";
            saveFileDialog.Filter = "MelreTec Reference File|*.rsreference";
            if (saveFileDialog.ShowDialog() != true)
                return false;

            filePath = saveFileDialog.FileName;
            return true;
        }

        private static string GetReferenceDirectory() {
            var root = "C:\\ProgramData\\MelreTec Clariti\\Reference";
            // CreateDirectory does nothing if the folder exists. Creating it means the dialogs
            // always open on an existing folder.
            Directory.CreateDirectory(root);
            return Path.GetFullPath(root);
        }

        public MeasurementWorkflowData CaptureReferenceSnapshot(List<MeasurementSummaryData> measurementSummaryData, List<MeasurementSummaryGroupData> measurementSummaryGroupData) {
            var refData = new MeasurementWorkflowData();
            var wrmList = measurementSummaryData.Select(FileDataSnapshot.CloneSummary).ToList();
            var wrmGroups = measurementSummaryGroupData.Select(FileDataSnapshot.CloneGroup).ToList();
            // Old rowId -> new rowId for every row the reference tag renames, so the group references can follow the renames.
            var renamedRowIds = new Dictionary<string, string>();

            // Every summary row is renamed before any group is processed, so renamedRowIds already
            // holds their renames when the group references are replayed below.
            foreach(var row in wrmList) {
                row.IsReadOnly = true;
                MarkAsReference(row, renamedRowIds);
            }

            foreach(var group in wrmGroups) {
                group.GroupName += SeriesNaming.ReferenceTag;
                group.IsReference = true;
                if (group.WRMData != null) {
                    foreach (MeasurementSummaryData row in group.WRMData) {
                        MarkAsReference(row, renamedRowIds);
                    }
                }

                // Replay the job renames into the group's references too, so they still name the renamed rows,
                // the group's own WRM rows included.
                ReplayJobRenames(group.Rows, WithReferenceTag, renamedRowIds);
            }

            refData.MeasurementSummaryData = wrmList;
            refData.MeasurementSummaryGroupData = wrmGroups;

            return refData;
        }

        // Renames the row's job with the reference tag, re-stamps its RowId and records the old->new rowId rename.
        private static void MarkAsReference(MeasurementSummaryData row, Dictionary<string, string> renamedRowIds) {
            RenameJob(row, WithReferenceTag(row.ID), renamedRowIds);
        }

        // Appends the " (Ref)" tag unless the job name already contains it, so a job is never tagged twice.
        private static string WithReferenceTag(string jobId) => jobId.Contains(SeriesNaming.ReferenceTag) ? jobId : jobId + SeriesNaming.ReferenceTag;

        // Re-keys one row under a new job name. A row that carries a RowId gets it re-stamped from the new key and the old-rowId -> new-rowId
        // rename recorded; a row without a RowId keeps it empty.
        private static void RenameJob(MeasurementSummaryData row, string newJobId, Dictionary<string, string> renamedRowIds) {
            // ID must be set before BuildRowIdFor, which builds the new RowId from row.ID.
            row.ID = newJobId;
            if (string.IsNullOrEmpty(row.RowId)) {
                return;
            }
            string newRowId = BuildRowIdFor(row);
            // The indexer overwrites, so if two rows share an old RowId, only the last row's new
            // id is kept for it.
            renamedRowIds[row.RowId] = newRowId;
            row.RowId = newRowId;
        }

        // Replays the recorded job renames onto a set of group references: each JobID is mapped through jobIdFor, and each RowId that was
        // renamed is carried to its new value.
        private static void ReplayJobRenames(
                IEnumerable<GroupReference> references,
                Func<string, string> jobIdFor,
                Dictionary<string, string> renamedRowIds) {
            // A null reference list is treated as empty.
            foreach (GroupReference reference in references ?? Enumerable.Empty<GroupReference>()) {
                reference.JobID = jobIdFor(reference.JobID);
                // A null RowId, or one that was not renamed, is left as it was, while JobID is
                // mapped either way.
                if (reference.RowId != null && renamedRowIds.TryGetValue(reference.RowId, out string newRowId)) {
                    reference.RowId = newRowId;
                }
            }
        }

        private static string BuildRowIdFor(MeasurementSummaryData row) {
            // An averaged row is addressed by its segments; any other row by its own segment and index.
            if (row.Segment == MeasurementSegment.Aggregated && row.Segments != null && row.Segments.Count > 0) {
                return MeasurementSummaryData.BuildAveragedRowId(row.ID, row.RunID, row.Segments);
            }
            return MeasurementSummaryData.BuildRowId(row.ID, row.RunID, row.Segment, row.Index);
        }

        public void WriteSeriesCollection(string filePath, MeasurementWorkflowData snapshot) {
            // The JSON goes to a uniquely named temp file beside the target and is swapped in only
            // after serialization finishes, so a failure mid-write leaves any existing reference
            // file as it was. Keeping it in the same directory keeps the swap on one volume.
            string tempPath = filePath + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try {
                using (StreamWriter fileStream = new StreamWriter(tempPath, false, new UTF8Encoding(false))) {
                    // CloseOutput is false so that disposing the JSON writer leaves fileStream
                    // open for the trailing line break written after it.
                    JsonTextWriter jsonWriter = new JsonTextWriter(fileStream) {
                        CloseOutput = false,
                        Formatting = Formatting.Indented
                    };

                    using (jsonWriter) {
                        JsonSerializer serializer = JsonSerializer.CreateDefault(new JsonSerializerSettings {
                            ReferenceLoopHandling = ReferenceLoopHandling.Ignore
                        });
                        serializer.Serialize(jsonWriter, snapshot);
                        jsonWriter.Flush();
                    }
                    // The file ends with CRLF after the root object. CheckAdditionalContent in
                    // ReadSeriesCollection accepts this because only whitespace follows.
                    fileStream.Write("\r\n");
                }

                if (File.Exists(filePath)) {
                    // File.Replace needs an existing destination, hence the Move branch for a new
                    // file. The null backup name means no copy of the old file is kept.
                    File.Replace(tempPath, filePath, null);
                }
                else {
                    File.Move(tempPath, filePath);
                }
            }
            finally {
                // After a successful Replace or Move the temp file is gone. It is still here only
                // when writing or swapping threw, and deleting it keeps failed saves from leaving
                // .tmp files behind.
                if (File.Exists(tempPath)) {
                    File.Delete(tempPath);
                }
            }
        }

        public bool ShowLoadSeriesDialog(out string filePath) {
            OpenFileDialog openFileDialog = new OpenFileDialog();
            openFileDialog.InitialDirectory = GetReferenceDirectory();
            openFileDialog.RestoreDirectory = true;
            openFileDialog.Multiselect = false;
            openFileDialog.Filter = "MelreTec Reference File|*.rsreference";
            openFileDialog.Title = "Please select a reference file";
            // A null dialog result is treated as cancel.
            bool flag = openFileDialog.ShowDialog().GetValueOrDefault();
            filePath = flag ? openFileDialog.FileName : null;
            return flag;
        }

        public MeasurementWorkflowData ReadSeriesCollection(string filePath) {
            MeasurementWorkflowData seriesData;
            using (StreamReader fileStream = new StreamReader(filePath)) {
                using (JsonTextReader jsonReader = new JsonTextReader(fileStream)) {
                    JsonSerializer serializer = JsonSerializer.CreateDefault();
                    // Any content other than whitespace after the root object makes
                    // deserialization throw, so trailing data or a second document is rejected.
                    serializer.CheckAdditionalContent = true;
                    seriesData = serializer.Deserialize<MeasurementWorkflowData>(jsonReader);
                }
            }
            // An empty file deserializes to null and lands here too, as does a file missing either
            // list.
            if (seriesData?.MeasurementSummaryGroupData == null || seriesData.MeasurementSummaryData == null) {
                throw new InvalidDataException("The file '" + Path.GetFileName(filePath) + "' is not a valid series collection.");
            }
            // Translate a legacy file's "(Reference)" tag to "(Ref)", give every series a fresh id (linking a legacy derived series to
            // its parent), and give every row its id before the index is built.
            MigrateLoadedSeriesCollection(seriesData);
            // Migration runs first because it rewrites names, series ids and row ids, which must
            // all be in place before the data is frozen.
            FileDataSnapshot.FreezeLoadedData(seriesData);
            return seriesData;
        }

        /// <summary>
        /// The load-time normalisation for a just-read series collection, run before the summary index is built from it:
        /// <list type="bullet">
        /// <item><description>A legacy <c>"(Reference)"</c> tag in a series name is translated to <c>"(Ref)"</c>, and every loaded series is
        /// flagged as a reference.</description></item>
        /// <item><description>A legacy derived series is linked to its parent, and every series is assigned a fresh
        /// <see cref="MeasurementSummaryGroupData.SeriesId"/>.</description></item>
        /// <item><description>Every row gets its <see cref="MeasurementSummaryData.RowId"/> assigned and every group reference is resolved
        /// (see <see cref="AssignRowIdsToLegacyReferences"/>).</description></item>
        /// </list>
        /// </summary>
        internal static void MigrateLoadedSeriesCollection(MeasurementWorkflowData data) {
            foreach (MeasurementSummaryGroupData group in data.MeasurementSummaryGroupData) {
                // Replace rewrites every "(Reference)" in the name, not only a trailing one. This
                // must run before linking, since LegacyParentNames and WithoutReferenceTag only
                // look for the "(Ref)" form, e.g. "X (Mean) (Reference)" becomes "X (Mean) (Ref)".
                group.GroupName = group.GroupName.Replace("(Reference)", "(Ref)");
                group.IsReference = true;
            }
            // LinkLegacyDerivedSeries writes the parent's SeriesId as read from the file, and
            // AssignFreshSeriesIds then carries that id over to the parent's new one. A parent
            // with no SeriesId in the file leaves the child unlinked, because a null ParentId maps
            // to null.
            LinkLegacyDerivedSeries(data.MeasurementSummaryGroupData);
            AssignFreshSeriesIds(data.MeasurementSummaryGroupData);
            AssignRowIdsToLegacyReferences(data);
        }

        /// <summary>
        /// Gives a pre-id derived series the <see cref="MeasurementSummaryGroupData.SeriesId"/> of the series it was re-derived from, matched by the
        /// parent's name with this kind's known suffix stripped - so it is not left orphaned when ids are assigned just below.
        /// </summary>
        private static void LinkLegacyDerivedSeries(List<MeasurementSummaryGroupData> groups) {
            // Only derived series with no ParentId are linked. An existing ParentId is left alone
            // here, even if it names no loaded series.
            foreach (MeasurementSummaryGroupData derived in groups.Where(g => g.DerivedKind != DerivedSeriesKind.None && g.ParentId == null)) {
                // Candidate names are tried in order and the first base series whose untagged name
                // matches wins. Among same-named parents, the earliest in the list is taken.
                // Example: "Sample A (Mean) (Ref)" yields "Sample A", which matches a parent named
                // "Sample A (Ref)".
                var match = LegacyParentNames(derived)
                    .Select(name => groups.FirstOrDefault(g => g.IsBaseData && WithoutReferenceTag(g.GroupName) == name))
                    .FirstOrDefault(m => m != null);
                if (match != null) {
                    derived.ParentId = match.SeriesId;
                }
            }
        }

        /// <summary>
        /// The name a series carried as a parent for this kind of derived series, in the truncated form every file now uses and whether or
        /// not it is flagged as a reference - so a legacy derived series is matched on its logical series whatever the vestigial tag says.
        /// </summary>
        private static IEnumerable<string> LegacyParentNames(MeasurementSummaryGroupData child) {
            // Each suffix is tried bare and then followed by " (Ref)". Kinds other than these
            // three yield nothing, so such a series is never linked. A name ends with at most one
            // suffix, so Aggregate yields at most one name despite its two checks.
            switch (child.DerivedKind) {
            case DerivedSeriesKind.Complex:
                if (TryStripTrailingTag(child.GroupName, " (Linear-Equivalent)", out string unSuffixed) ||
                    TryStripTrailingTag(child.GroupName, " (Linear-Equivalent) (Ref)", out unSuffixed)) {
                    yield return unSuffixed;
                }
                break;

            case DerivedSeriesKind.Aggregate:
                if (TryStripTrailingTag(child.GroupName, " (Mean)", out unSuffixed) ||
                    TryStripTrailingTag(child.GroupName, " (Mean) (Ref)", out unSuffixed)) {
                    yield return unSuffixed;
                }
                if (TryStripTrailingTag(child.GroupName, " (Standard Deviation)", out unSuffixed) ||
                    TryStripTrailingTag(child.GroupName, " (Standard Deviation) (Ref)", out unSuffixed)) {
                    yield return unSuffixed;
                }
                break;

            case DerivedSeriesKind.Direction:
                if (TryStripTrailingTag(child.GroupName, " (Increasing)", out unSuffixed) ||
                    TryStripTrailingTag(child.GroupName, " (Increasing) (Ref)", out unSuffixed) ||
                    TryStripTrailingTag(child.GroupName, " (Decreasing)", out unSuffixed) ||
                    TryStripTrailingTag(child.GroupName, " (Decreasing) (Ref)", out unSuffixed)) {
                    yield return unSuffixed;
                }
                break;
            }
        }

        /// <summary>
        /// The tag is matched as "(Ref)" without its leading space, and the result is trimmed, so
        /// "X (Ref)" and "X(Ref)" both give "X".
        /// </summary>
        private static string WithoutReferenceTag(string name) =>
            TryStripTrailingTag(name, SeriesNaming.ReferenceTag.Trim(), out string stripped) ? stripped : name;

        /// <summary>
        /// Matching is ordinal and case-sensitive. On a miss, stripped is the name unchanged (null
        /// for null). On a hit, trailing whitespace is trimmed too, e.g. "A  (Mean)" stripped of "
        /// (Mean)" gives "A".
        /// </summary>
        private static bool TryStripTrailingTag(string name, string tag, out string stripped) {
            if (name != null && name.EndsWith(tag, StringComparison.Ordinal)) {
                stripped = name.Substring(0, name.Length - tag.Length).TrimEnd();
                return true;
            }
            stripped = name;
            return false;
        }

        /// <summary>
        /// Assigns a fresh <see cref="MeasurementSummaryGroupData.SeriesId"/> to every series in a just-loaded collection and re-points
        /// each <see cref="MeasurementSummaryGroupData.ParentId"/> to its parent's new id, clearing one that names no loaded series.
        /// </summary>
        private static void AssignFreshSeriesIds(List<MeasurementSummaryGroupData> groups) {
            // SeriesIds read from the file never survive a load, so loading the same file twice
            // gives disjoint ids. Two passes are needed because a child may come before its parent
            // in the list.
            var fresh = new Dictionary<string, string>();
            foreach (MeasurementSummaryGroupData group in groups) {
                string assigned = MeasurementSummaryGroupData.NewSeriesId();
                if (group.SeriesId != null) {
                    // TryAdd keeps the first mapping when two series share an old SeriesId, so
                    // children of either point at the first one's new id. A series whose SeriesId
                    // was null cannot be found as a parent afterwards.
                    fresh.TryAdd(group.SeriesId, assigned);
                }
                group.SeriesId = assigned;
            }
            foreach (MeasurementSummaryGroupData group in groups) {
                // A ParentId that named no loaded series is cleared to null.
                group.ParentId = group.ParentId != null && fresh.TryGetValue(group.ParentId, out string mapped) ? mapped : null;
            }
        }

        /// <summary>
        /// Ensures every loaded row, including each group's WRM rows, carries its <see cref="MeasurementSummaryData.RowId"/>, then resolves each
        /// group reference against the loaded rows (by <see cref="SummaryRowKey.RunShearViscositySegment"/> and
        /// <see cref="SummaryRowKey.RunShearViscosity"/>) and the group's own WRM data. A reference that cannot be resolved is marked dormant.
        /// </summary>
        internal static void AssignRowIdsToLegacyReferences(MeasurementWorkflowData data) {
            // Row ids are ensured on every row, WRM rows included, before the lookup indices below
            // are built from them.
            foreach (MeasurementSummaryData row in data.MeasurementSummaryData) {
                EnsureRowId(row);
            }
            foreach (MeasurementSummaryGroupData group in data.MeasurementSummaryGroupData) {
                foreach (MeasurementSummaryData row in group.WRMData ?? Enumerable.Empty<MeasurementSummaryData>()) {
                    EnsureRowId(row);
                }
            }

            var firstByRun = data.MeasurementSummaryData.ToFirstByKey(SummaryRowKey.RunShearViscositySegment);
            var averageByRun = data.MeasurementSummaryData.ToFirstByKey(SummaryRowKey.RunShearViscosity);

            foreach (MeasurementSummaryGroupData group in data.MeasurementSummaryGroupData) {
                // A group with null Rows has nothing to resolve, and no WRM index is built for it.
                if (group.Rows == null) {
                    continue;
                }
                // The group's own measurements, indexed by their true-value address.
                var wrmTrueValues = BuildWrmTrueValueIndex(group.WRMData);
                foreach (GroupReference reference in group.Rows) {
                    // An unresolved reference is kept and marked dormant, not removed.
                    if (!TryAssignRowId(reference, firstByRun, averageByRun, wrmTrueValues, group.WRMData)) {
                        // No loaded row fits the reference.
                        reference.IsDormant = true;
                    }
                }
            }
        }
    }
}
