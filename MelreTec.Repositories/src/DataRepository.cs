/*
 * Reads job, run, protocol and measurement records from SQLite database files and turns rows into
 * model objects through the injected IDataMapper. GetMeasurementProcessedData is the main path. It
 * runs a four-table join, then fills in each segment from the Job, JobRunInfo, JobRun and
 * MeasurementProtocol getters and computes target shear rates. For files that IsMicroViscPro
 * flags, it also renumbers segments and stores a segment map, which
 * GetMeasurementRawDataWithIdList later reads to renumber raw rows the same way. Whole-table reads
 * and schema probes are memoised in static dictionaries keyed by path, modification time and
 * length. All instances share these dictionaries under one lock.
 */
using MelreTec.Services;
using MelreTec.Model;
using MelreTec.Common;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Linq;
using System.IO;
using System.Diagnostics;

namespace MelreTec.Repositories
{

    /// <summary>
    /// Only the mapper is held per instance; every cache below is static, so two instances reading
    /// the same file share results.
    /// </summary>
    public class DataRepository: IDataRepository
    {
        /// <summary>
        /// Converts DataRows into model objects for every getter except ReadMeasurementRawData,
        /// which maps its columns by hand.
        /// </summary>
        private IDataMapper _dataMapper;

        public DataRepository(IDataMapper dataMapper)
        {
            _dataMapper = dataMapper;
        }

        /// <summary>
        /// Runs a query on a read-only connection and returns the rows as a DataTable. On any
        /// exception it writes to the console and returns the empty table created up front, so
        /// callers get zero rows and no columns instead of null or an exception. The schema probes
        /// below rely on this to read a failure as "not found".
        /// </summary>
        public DataTable DoSelect(string sql, string filePath)
        {
            // Only the empty string selects the fixed default database; a null path reaches the
            // connection string unchanged.
            if (filePath == "")
            {
                filePath = "C:\\ProgramData\\MelreTec Clariti\\db\\Initium.db";
            }
            DataTable ret = new DataTable();
            // The read-only flag means queries sent through this method cannot modify the file.
            using (SQLiteConnection connection = new SQLiteConnection("data source=" + filePath + ";Read Only=True"))
            {
                using (SQLiteCommand command = new SQLiteCommand(connection))
                {
                    try
                    {
                        SQLiteHelper oSql = new SQLiteHelper(command);
                        ret = oSql.Select(sql);
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine("DoSelect failed for SQL '" + sql + "': " + ex.Message);
                    }
                }
            }
            return ret;
        }

        /// <summary>
        /// Idempotently creates the index on MeasurementRawData (ID, RunID, Segment) so the
        /// raw-data queries filtered on those columns are index-backed. `CREATE INDEX IF NOT
        /// EXISTS` makes repeat calls no-ops after the first. Failures are swallowed (Trace
        /// warning only): a read-only DB or a missing table should not break the rest.
        /// </summary>
        public void EnsureIndexes(string dbPath)
        {
            // A blank or missing path returns before any connection is attempted.
            if (string.IsNullOrWhiteSpace(dbPath) || !File.Exists(dbPath))
                return;
            try
            {
                // This connection omits the read-only flag because CREATE INDEX writes to the
                // schema.
                using (var connection = new SQLiteConnection("data source=" + dbPath))
                {
                    connection.Open();
                    using (var existsCmd = new SQLiteCommand(
                        "SELECT name FROM sqlite_master WHERE type='table' AND name='MeasurementRawData'", connection))
                    {
                        if (existsCmd.ExecuteScalar() == null)
                            return; // table missing — nothing to index yet
                    }
                    using (var indexCmd = new SQLiteCommand(
                        "CREATE INDEX IF NOT EXISTS IX_MeasurementRawData_ID_RunID_Segment " +
                        "ON MeasurementRawData (ID, RunID, Segment);", connection))
                    {
                        indexCmd.ExecuteNonQuery();
                    }
                }
            }
            catch (Exception ex)
            {
                Trace.TraceWarning("EnsureIndexes skipped for '{0}': {1}", dbPath, ex.Message);
            }
        }



        // ---- Cache infrastructure ----
        //
        // The whole-file getters (Job / JobRun / JobRunInfo / MeasurementProtocol) are keyed on
        // (path, file mtime ticks, file length): a different path, a changed mtime or a changed
        // file size produces a different key, so the getter reruns against disk and overwrites
        // the cache entry.
        //
        // To keep memory bounded, each cache is capped at MAX_CACHE_ENTRIES: entries for the
        // same path that aren't the current key are dropped, and if the map is still at the
        // cap it is cleared.
        private const int MAX_CACHE_ENTRIES = 64;
        /// <summary>
        /// One lock guards every static cache dictionary, because Dictionary is not safe for a
        /// write running alongside other reads or writes. Holding it across SetCached's
        /// evict-then-insert steps also keeps those steps together.
        /// </summary>
        private static readonly object _cacheLock = new object();
        /// <summary>
        /// Holds the getters' own result lists; getters hand out copies of the list, so callers can
        /// add or remove items without changing the cached one.
        /// </summary>
        private static readonly Dictionary<(string path, long ticks, long length), List<JobData>> _jobDataCache =
            new Dictionary<(string, long, long), List<JobData>>();
        /// <summary>
        /// JobRunData is stored after TempCtrlOn has been copied in from Job, so cache hits return
        /// that field already filled.
        /// </summary>
        private static readonly Dictionary<(string path, long ticks, long length), List<JobRunData>> _jobRunDataCache =
            new Dictionary<(string, long, long), List<JobRunData>>();
        private static readonly Dictionary<(string path, long ticks, long length), List<JobRunInfoData>> _jobRunInfoDataCache =
            new Dictionary<(string, long, long), List<JobRunInfoData>>();
        private static readonly Dictionary<(string path, long ticks, long length), List<MeasurementProtocolData>> _measurementProtocolDataCache =
            new Dictionary<(string, long, long), List<MeasurementProtocolData>>();
        // Per-file memoisation for the schema/identity probes (IsMicroViscPro, ExportUsername,
        // ColumnExists, TableExists). Each probe result is stored by probe name under the same
        // (path, ticks, length) key.
        private static readonly Dictionary<(string path, long ticks, long length), Dictionary<string, object>> _probeCache =
            new Dictionary<(string, long, long), Dictionary<string, object>>();
        // MicroVISC PRO: GetMeasurementProcessedData builds an (ID, RunID, Segment) -> runtime
        // segment map, and GetMeasurementRawDataWithIdList reads it so the raw rows can be
        // normalised onto RunID=1. Cached per file.
        private static readonly Dictionary<(string path, long ticks, long length), Dictionary<(string machineId, int runId, int segment), int>> _microViscProSegmentMapCache =
            new Dictionary<(string, long, long), Dictionary<(string, int, int), int>>();

        /// <summary>
        /// Builds the key from the path, LastWriteTimeUtc ticks and length; false tells the caller
        /// to bypass the cache and read directly. Example: a file rewritten at the same size but a
        /// later time gets new ticks, so its old entry misses and SetCached evicts it. The path
        /// string is used as given, so two spellings of one file get separate entries.
        /// </summary>
        private static bool TryGetCacheKey(string filePath, out (string path, long ticks, long length) key)
        {
            key = default;
            // Null or empty paths, including the empty path that DoSelect maps to its default
            // database, are never cached.
            if (string.IsNullOrEmpty(filePath))
                return false;
            // A single FileInfo read avoids a race between an existence check and the
            // mtime/length read; invalid path shapes are treated as a cache miss.
            try
            {
                var fi = new FileInfo(filePath);
                if (!fi.Exists)
                    return false;
                key = (filePath, fi.LastWriteTimeUtc.Ticks, fi.Length);
                return true;
            }
            catch (ArgumentException)
            {
                return false;
            }
        }

        /// <summary>
        /// Reads under the shared lock and returns the stored object itself, so callers that pass
        /// it on must copy it if it could be changed.
        /// </summary>
        private static bool TryGetCached<TValue>((string, long, long) key, Dictionary<(string, long, long), TValue> cache, out TValue cached)
        {
            lock (_cacheLock)
            {
                return cache.TryGetValue(key, out cached);
            }
        }

        /// <summary>
        /// Stale entries for the same path are evicted before the cap check, so the check sees the
        /// map without them. Example: with 64 entries for 64 other paths, adding a new path clears
        /// the map and leaves only the new entry. Re-caching one of those paths after its mtime
        /// changed first removes its old entry, leaving 63, so nothing else is cleared.
        /// </summary>
        private static void SetCached<TValue>((string, long, long) key, Dictionary<(string, long, long), TValue> cache, TValue data)
        {
            lock (_cacheLock)
            {
                // Evict prior keys for the same path (mtime/length changed → previous entry is stale).
                foreach (var stale in cache.Keys.Where(k => k.Item1 == key.Item1 && !k.Equals(key)).ToList())
                    cache.Remove(stale);
                // Clearing drops every entry, not only the oldest, so after this the map holds
                // just the entry being inserted.
                if (cache.Count >= MAX_CACHE_ENTRIES)
                    cache.Clear();
                cache[key] = data;
            }
        }

        /// <summary>
        /// Memoises one result per file key and probe name. compute runs outside the lock, so two
        /// threads that miss together may both query the file; the later write replaces the earlier
        /// one. When no key can be built, compute runs on every call. A given probeName must always
        /// be used with the same T, because the stored object is cast back to T.
        /// </summary>
        private T CachedProbe<T>(string filePath, string probeName, Func<T> compute)
        {
            if (!TryGetCacheKey(filePath, out var key))
                return compute();
            lock (_cacheLock)
            {
                if (_probeCache.TryGetValue(key, out var probes) && probes.TryGetValue(probeName, out var cachedValue))
                    return (T)cachedValue;
            }
            T value = compute();
            lock (_cacheLock)
            {
                // Same eviction as SetCached, applied to the per-file probe maps: old keys for
                // this path go first, then the whole map is cleared once it reaches the cap.
                foreach (var stale in _probeCache.Keys.Where(k => k.Item1 == key.Item1 && !k.Equals(key)).ToList())
                    _probeCache.Remove(stale);
                if (_probeCache.Count >= MAX_CACHE_ENTRIES)
                    _probeCache.Clear();
                // Probes for one file version accumulate in one inner dictionary, so for example
                // table:ReportInfo and exportUsername share a single outer entry.
                if (!_probeCache.TryGetValue(key, out var entry))
                    _probeCache[key] = entry = new Dictionary<string, object>();
                entry[probeName] = value;
            }
            return value;
        }

        /// <summary>
        /// Returns true if <paramref name="tableName"/> exists in the SQLite schema for the
        /// given file. Used to tolerate older .mvdbz exports that pre-date a given table.
        /// </summary>
        private bool TableExists(string tableName, string filePath)
        {
            // The table: prefix keeps table probes apart from column and other probes in the same
            // per-file map. Doubling single quotes keeps a name that contains a quote inside the
            // SQL literal. Because DoSelect returns an empty table on failure, an unreadable file
            // also yields false. That false stays cached until the file's mtime or length changes.
            return CachedProbe(filePath, $"table:{tableName}",
                () =>
                {
                    try
                    {
                        var dt = this.DoSelect($"SELECT name FROM sqlite_master WHERE type='table' AND name='{tableName?.Replace("'", "''")}'", filePath);
                        return dt.Rows.Count > 0;
                    }
                    catch
                    {
                        return false;
                    }
                });
        }

        private bool ColumnExists(string tableName, string columnName, string filePath)
        {
            return CachedProbe(filePath, $"column:{tableName}.{columnName}",
                () =>
                {
                    try
                    {
                        var dt = this.DoSelect($"PRAGMA table_info('{tableName?.Replace("'", "''")}')", filePath);
                        foreach (DataRow row in dt.Rows)
                        {
                            if (string.Equals(row["name"].ToString(), columnName, StringComparison.OrdinalIgnoreCase))
                                return true;
                        }
                    }
                    catch { }
                    return false;
                });
        }

        /// <summary>
        /// Identifies a .mvdbz produced by the microVISC PRO by checking ReportInfo.MachineType.
        /// </summary>
        private bool IsMicroViscPro(string filePath)
        {
            // Cached under one probe name, so the two calls in GetMeasurementProcessedData and
            // every raw-data call query ReportInfo at most once per file version.
            return CachedProbe(filePath, "microViscPro",
                () => IsMicroViscProUncached(filePath));
        }

        private bool IsMicroViscProUncached(string filePath)
        {
            try
            {
                // The schema check comes first so files without ReportInfo skip the second query.
                var dt = this.DoSelect("SELECT name FROM sqlite_master WHERE type='table' AND name='ReportInfo'", filePath);
                if (dt != null && dt.Rows.Count > 0)
                {
                    var info = this.DoSelect("SELECT * FROM ReportInfo LIMIT 1", filePath);
                    if (info != null && info.Rows.Count > 0 && info.Columns.Contains("MachineType"))
                    {
                        // A NULL MachineType becomes null and fails the test. Only a
                        // case-insensitive match of the whole value returns true. Any other
                        // machine type, a missing column or an empty ReportInfo all give false.
                        string? machineType = info.Rows[0]["MachineType"] == DBNull.Value ? null : info.Rows[0]["MachineType"].ToString();
                        if (!string.IsNullOrWhiteSpace(machineType) && string.Equals(machineType, "MicroViscPro", StringComparison.OrdinalIgnoreCase))
                            return true;
                    }
                }
            }
            catch { }
            return false;
        }

        private string GetExportUsername(string filePath)
        {
            // Returns the first ReportInfo row's ExportUsername. A missing table or column, no
            // rows, a NULL value or a failed query all give the No User fallback. Every outcome,
            // fallback included, is cached per file version.
            return CachedProbe(filePath, "exportUsername",
                () =>
                {
                    try
                    {
                        var dt = this.DoSelect("SELECT ExportUsername FROM ReportInfo LIMIT 1", filePath);
                        if (dt != null && dt.Rows.Count > 0)
                        {
                            if (dt.Rows[0]["ExportUsername"] != DBNull.Value)
                            {
                                return dt.Rows[0]["ExportUsername"].ToString();
                            }
                        }
                    }
                    catch { }
                    return "No User";
                });
        }


        /// <summary>
        /// Public entry point. The segment map is discarded here, but the private overload still
        /// stores it in the static cache for GetMeasurementRawDataWithIdList.
        /// </summary>
        public List<MeasurementProcessedData> GetMeasurementProcessedData(string filePath)
        {
            return GetMeasurementProcessedData(filePath, out _);
        }

        /// <summary>
        /// Builds the processed segments in a fixed order of steps. The steps that match JobRun
        /// rows and shear-rate factors must run before the renumbering at the end, because they
        /// match on the file's original RunID values, which the renumbering overwrites with 1.
        /// </summary>
        private List<MeasurementProcessedData> GetMeasurementProcessedData(string filePath, out Dictionary<(string machineId, int runId, int segment), int> microViscProSegmentMap)
        {
            // Assigned first, so every early return hands back an empty map rather than null.
            microViscProSegmentMap = new Dictionary<(string machineId, int runId, int segment), int>();
            var measurementProcessedData = new List<MeasurementProcessedData>();
            // A null or missing file yields an empty result.
            if (filePath == null || !File.Exists(filePath))
                return measurementProcessedData;
            // Include VialName only when the JobRun table has that column.
            string sql = ColumnExists("JobRun", "VialName", filePath)
                ? "Select JobRun.SampleName, JobRun.VialName as VialName, MeasurementProcessedData.*, Job.Name, MeasurementStep.Rate, MeasurementStep.Temperature, MeasurementStep.Priming from MeasurementProcessedData, JobRun, Job, MeasurementStep where JobRun.JobId = MeasurementProcessedData.ID AND JobRun.RunId = MeasurementProcessedData.RunID AND Job.ID = JobRun.JobId AND MeasurementStep.MeasurementProtocolId = JobRun.MeasurementProtocolId AND MeasurementStep.MeasurementStepOrder = MeasurementProcessedData.Segment "
                : "Select JobRun.SampleName, MeasurementProcessedData.*, Job.Name, MeasurementStep.Rate, MeasurementStep.Temperature, MeasurementStep.Priming from MeasurementProcessedData, JobRun, Job, MeasurementStep where JobRun.JobId = MeasurementProcessedData.ID AND JobRun.RunId = MeasurementProcessedData.RunID AND Job.ID = JobRun.JobId AND MeasurementStep.MeasurementProtocolId = JobRun.MeasurementProtocolId AND MeasurementStep.MeasurementStepOrder = MeasurementProcessedData.Segment ";

            // The comma joins behave as inner joins. A processed row whose JobRun, Job or
            // MeasurementStep row is absent is not returned at all. MeasurementStep is matched by
            // protocol id and by step order equal to Segment.
            var rows = this.DoSelect(sql, filePath).Rows;
            int bad = 0;
            foreach(DataRow item in rows)
            {
                var mappedRow = _dataMapper.MapMeasurementProcessedData(item);
                // Skipped rows take part in no later step and are absent from the segment map, so
                // for flagged files their raw rows are dropped too.
                if (mappedRow == null)
                {
                    bad++; // diagnostic: NULL or unparseable value in a numeric column
                    continue;
                }
                measurementProcessedData.Add(mappedRow);
            }
            if (bad > 0)
                Trace.TraceWarning("{0}: skipped {1} processed-data row(s) with a NULL or unreadable numeric cell", filePath, bad);

            // Join per-run descriptions from Job by relationship.
            var jobLookup = this.GetJobData(filePath).ToLookup(j => j.JobId);
            foreach(var segment in measurementProcessedData)
            {
                // A lookup on a missing key yields an empty sequence, so segments without a Job
                // keep the Description the mapper set; when JobIds repeat, the first row wins.
                var jobData = jobLookup[segment.ID].FirstOrDefault();
                if (jobData != null)
                    segment.Description = jobData.Description;
            }

            var jobRunInfoData = this.GetJobRunInfoData(filePath);
            var runInfoLookup = jobRunInfoData.ToLookup(j => j.JobId);
            // The export username applies to the whole file, so read it once outside the loop.
            string? runExportUsername = null;
            // GetExportUsername never returns null, so when ReportInfo exists every segment gets
            // its value, possibly No User. The RunUserId rule below therefore applies only to
            // files without ReportInfo.
            if (TableExists("ReportInfo", filePath))
                runExportUsername = GetExportUsername(filePath);
            bool isMicroViscPro = this.IsMicroViscPro(filePath);
            foreach (var segment in measurementProcessedData)
            {
                segment.IsMicroViscProSource = isMicroViscPro;
                var jobRun = runInfoLookup[segment.ID].FirstOrDefault();
                if (jobRun != null)
                {
                    // Example: in a file without ReportInfo, RunUserId 1 gives Admin and any other
                    // id, such as 3, gives Other; all runs of one ID share the first JobRunInfo
                    // row.
                    segment.User = runExportUsername ?? (jobRun.RunUserId == 1 ? "Admin" : "Other");
                    segment.ChipId = jobRun.ChipId;
                }
            }

            var measurementProtocolData = this.GetMeasurementProtocolData(filePath);
            var jobRunData = this.GetJobRunData(filePath);
            // Keyed by (JobId, RunID) because one job can have several runs with different
            // protocols; the JobRunInfo lookup above is keyed by JobId alone.
            var runDataLookup = jobRunData.ToLookup(j => (j.JobId, j.RunID));
            foreach (var segment in measurementProcessedData)
            {
                var jobRun = runDataLookup[(segment.ID, segment.RunID)].FirstOrDefault();
                if (jobRun != null)
                {
                    segment.AutoSamplerProtocolName = jobRun.AutoSamplerProtocolName;
                    segment.MeasurementProtocolName = jobRun.MeasurementProtocolName;
                    segment.CleaningProtocolName = jobRun.CleaningProtocolName;
                    segment.ManualSamplerProtocolName = jobRun.ManualSamplerProtocolName;
                    segment.RecipeName = jobRun.RecipeName;
                    // Protocol names are appended as extra lines after the Job description, and
                    // empty or null names add nothing. Example: description X with only a
                    // measurement protocol P becomes X, a newline, then Measurement Protocol : P.
                    segment.Description += string.IsNullOrEmpty(jobRun.AutoSamplerProtocolName) ? "" : "\nLoading Protocol : " + jobRun.AutoSamplerProtocolName;
                    segment.Description += string.IsNullOrEmpty(jobRun.MeasurementProtocolName) ? "" : "\nMeasurement Protocol : " + jobRun.MeasurementProtocolName;
                    segment.Description += string.IsNullOrEmpty(jobRun.CleaningProtocolName) ? "" : "\nCleaning Protocol : " + jobRun.CleaningProtocolName;
                }
            }

            // Runs before renumbering, because it groups by (ID, RunID) and joins JobRun on those
            // original values.
            UpdateTargetTempAndShearRate(measurementProcessedData, jobRunData, jobRunInfoData, measurementProtocolData);

            // microVISC PRO: renumber the segments of each ID as 1..N (ordered by RunID, then
            // Segment) and set RunID = 1. The (ID, RunID, Segment) -> new segment map is cached
            // so the raw-data rows can be remapped the same way.
            if (this.IsMicroViscPro(filePath))
            {
                // Example: ID A with rows (RunID 1, Segment 1), (1, 2) and (2, 1) gets segments 1,
                // 2 and 3. All three rows end up with RunID 1, and the map records (A,1,1)->1,
                // (A,1,2)->2 and (A,2,1)->3.
                foreach (var idGroup in measurementProcessedData.GroupBy(r => r.ID).ToList())
                {
                    var ordered = idGroup
                        .OrderBy(r => r.RunID)
                        .ThenBy(r => r.Segment)
                        .ToList();
                    var runtimeSequence = 1;
                    foreach (var row in ordered)
                    {
                        // TryAdd keeps the first number when two rows share the same (ID, RunID,
                        // Segment). Both rows are still renumbered, but all raw rows with that
                        // triple map to the first number.
                        microViscProSegmentMap.TryAdd((row.ID, row.RunID, row.Segment), runtimeSequence);
                        row.RunID   = 1;
                        row.Segment = runtimeSequence;
                        runtimeSequence++;
                    }
                }
                // Stored under the file's current key; SetCached replaces any map kept for an
                // earlier version of the same path.
                if (TryGetCacheKey(filePath, out var key))
                    SetCached(key, _microViscProSegmentMapCache, microViscProSegmentMap);
            }

            return measurementProcessedData;
        }

        /// <summary>
        /// Merges several files. The first file in list order that holds a given (ID, RunID)
        /// supplies all of that pair's segments; later files' segments for the pair are ignored,
        /// not merged. Example: if files 1 and 2 both hold job J run 2, only file 1's rows for it
        /// are returned. For flagged files every RunID is already 1, so the pair is in effect the
        /// ID alone.
        /// </summary>
        public List<MeasurementProcessedData> GetMeasurementProcessedDataMultipleFiles(List<string> filePaths)
        {
            var measurementProcessedData = new List<MeasurementProcessedData>();
            if (filePaths == null || filePaths.Count == 0)
                return measurementProcessedData;

            // Keep only the first occurrence of each (ID, RunID) group across the files.
            var seenGroupKeys = new HashSet<Tuple<string, int>>();
            foreach (var file in filePaths)
            {
                // Blank or missing paths are skipped; they do not end the merge.
                if (string.IsNullOrWhiteSpace(file) || !File.Exists(file))
                    continue;
                var measurementsForFile = GetMeasurementProcessedData(file);
                if (measurementsForFile == null || measurementsForFile.Count == 0)
                    continue;
                // Tuple<string,int> compares by value, so equal pairs coming from different files
                // collide in the set.
                foreach (var group in measurementsForFile.GroupBy(r => new Tuple<string, int>(r.ID, r.RunID)))
                {
                    if (!seenGroupKeys.Add(group.Key))
                        continue;
                    measurementProcessedData.AddRange(group);
                }
            }
            return measurementProcessedData;
        }

        /// <summary>
        /// Sets TargetShearRate_1_S for each segment from its step Rate. Segments are grouped by
        /// (ID, RunID) so the protocol and factor are looked up once per run and shared by its
        /// segments.
        /// </summary>
        private void UpdateTargetTempAndShearRate(List<MeasurementProcessedData> segments, List<JobRunData> jobRunData, List<JobRunInfoData> jobRunInfoData, List<MeasurementProtocolData> measurementProtocolData)
        {
            var jobRunLookup = jobRunData.ToLookup(jrd => (jrd.JobId, jrd.RunID));
            var jobRunInfoLookup = jobRunInfoData.ToLookup(jrid => jrid.JobId);
            var protocolLookup = measurementProtocolData.ToLookup(mp => mp.MeasurementProtocolId);

            foreach (var measurementSegmentsPerJobandRun in segments.GroupBy(msd => (msd.ID, msd.RunID)))
            {
                // Protocol id from JobRunData, the factor from JobRunInfoData. When the join
                // fails the factor defaults to 1.0 with a Trace warning.
                int measurementProtocolId = jobRunLookup[measurementSegmentsPerJobandRun.Key]
                    .Select(s => s.MeasurementProtocolId).FirstOrDefault();
                // FirstOrDefault on these projections yields 0 when no JobRun or JobRunInfo row
                // matches. A protocol id of 0 then finds no protocol unless one has id 0, which
                // leads to the 1.0 default.
                double shearRateToFlowRateFactor = jobRunInfoLookup[measurementSegmentsPerJobandRun.Key.ID]
                    .Select(s => s.ShearRateToFlowRateFactor).FirstOrDefault();

                var protocol = protocolLookup[measurementProtocolId].FirstOrDefault();
                double factor;
                // For rate type 1 the Rate is divided by ShearRateToFlowRateFactor; any other type
                // keeps Rate unchanged. Example: Rate 500 with a factor of 2.5 gives 1 / 2.5 = 0.4
                // and a target of 200. A zero factor with type 1 falls back to 1.0, so the
                // division never runs with a zero divisor.
                if (protocol == null || (protocol.MeasurementRateTypeId == 1 && shearRateToFlowRateFactor == 0))
                {
                    factor = 1.0;
                    Trace.TraceWarning($"UpdateTargetTempAndShearRate: cannot derive shear-rate factor for job '{measurementSegmentsPerJobandRun.Key.ID}' run {measurementSegmentsPerJobandRun.Key.RunID} (protocol {measurementProtocolId}{(protocol == null ? " not found" : ", ShearRateToFlowRateFactor is 0")}); defaulting to 1.0.");
                }
                else
                    factor = protocol.MeasurementRateTypeId == 1
                        ? 1.0 / shearRateToFlowRateFactor
                        : 1.0;

                foreach (var msd in measurementSegmentsPerJobandRun)
                {
                    // Every segment of the run uses the same factor, so only Rate varies. The
                    // product is passed through RoundToSignificantDigits(4) before it is stored.
                    msd.TargetShearRate_1_S = (msd.Rate * factor).RoundToSignificantDigits(4);
                }
            }
        }


        /// <summary>
        /// Reads the whole Job table and caches the mapped list per file version. An empty table is
        /// cached as an empty list, so it is not queried again until the file changes. Each call
        /// returns a fresh list.
        /// </summary>
        private List<JobData> GetJobData(string filePath)
        {
            var cacheKeyReady = TryGetCacheKey(filePath, out var cacheKey);
            if (cacheKeyReady && TryGetCached(cacheKey, _jobDataCache, out var cached))
                return new List<JobData>(cached);

            var rows = this.DoSelect("Select * from Job", filePath).Rows;
            var result = new List<JobData>();
            if (rows.Count > 0)
            {
                foreach (DataRow item in rows)
                {
                    result.Add(_dataMapper.MapJobData(item));
                }
            }
            // Without a cache key, as for an empty path or a missing file, the result is returned
            // uncached and the next call queries again.
            if (cacheKeyReady)
                SetCached(cacheKey, _jobDataCache, result);
            return new List<JobData>(result);
        }

        /// <summary>
        /// Inserts idList verbatim as the WHERE clause, so the caller passes a complete SQLite
        /// condition such as ID IN ('a', 'b'). Rows keep the file's own RunID and Segment unless
        /// IsMicroViscPro flags the file.
        /// </summary>
        public List<MeasurementRawData> GetMeasurementRawDataWithIdList(string filePath, string idList)
        {
            var measurementRawData = ReadMeasurementRawData($"Select * from MeasurementRawData where {idList}", filePath);
            // microVISC PRO: remap each raw row onto RunID=1 and the runtime segment number
            // assigned by GetMeasurementProcessedData; rows with no matching processed segment
            // are dropped.
            if (this.IsMicroViscPro(filePath))
            {
                // This may run a full GetMeasurementProcessedData pass when no map is cached for
                // the file's current version.
                var lookup = GetMicroViscProSegmentMap(filePath);
                var kept = new List<MeasurementRawData>(measurementRawData.Count);
                int dropped = 0;
                foreach (var row in measurementRawData)
                {
                    // Example: using the map from the processed-data step, raw row (A, 2, 1)
                    // becomes RunID 1, Segment 3. A raw row whose processed row was left out by
                    // the join or the mapper has no entry.
                    if (lookup.TryGetValue((row.ID, row.RunID, row.Segment), out int runtimeSeg))
                    {
                        row.RunID   = 1;
                        row.Segment = runtimeSeg;
                        kept.Add(row);
                    }
                    else
                    {
                        dropped++;
                    }
                }
                if (dropped > 0)
                    System.Diagnostics.Trace.TraceWarning("{0}: dropped {1} microVISC PRO raw-data row(s) with no matching processed segment", filePath, dropped);
                measurementRawData = kept;
            }
            return measurementRawData;
        }

        /// <summary>
        /// Returns the cached (ID, RunID, Segment) -> runtime-ordinal map for a microVISC PRO
        /// file, computing it via GetMeasurementProcessedData when it is not cached yet.
        /// </summary>
        private Dictionary<(string machineId, int runId, int segment), int> GetMicroViscProSegmentMap(string filePath)
        {
            // Returns the cached dictionary itself, not a copy; GetMeasurementRawDataWithIdList
            // only reads it. After the file changes the old key misses here and the map is
            // recomputed, and that recomputation stores the new map.
            if (TryGetCacheKey(filePath, out var key) &&
                TryGetCached<Dictionary<(string, int, int), int>>(key, _microViscProSegmentMapCache, out var cached))
                return cached;
            // Only the out map is used; the processed list built along the way is discarded.
            GetMeasurementProcessedData(filePath, out var computed);
            return computed;
        }

        /// <summary>
        /// Maps raw rows by hand with a forward-only reader instead of IDataMapper. Any exception,
        /// such as a column that GetOrdinal cannot find or a failed open, discards the rows read so
        /// far. The error is written to the console and an empty list is returned.
        /// </summary>
        private List<MeasurementRawData> ReadMeasurementRawData(string sql, string filePath)
        {
            // Same default-path rule as DoSelect: only the empty string is replaced.
            if (filePath == "")
            {
                filePath = "C:\\ProgramData\\MelreTec Clariti\\db\\Initium.db";
            }
            var measurementRawData = new List<MeasurementRawData>();
            // Reuse one string instance per distinct ID within a call, since raw rows repeat
            // the same ID many times.
            var idMap = new Dictionary<string, string>(StringComparer.Ordinal);
            try
            {
                using (SQLiteConnection connection = new SQLiteConnection("data source=" + filePath + ";Read Only=True"))
                {
                    using (SQLiteCommand command = new SQLiteCommand(sql, connection))
                    {
                        // Opened explicitly because ExecuteReader needs an open connection.
                        connection.Open();
                        using (var reader = command.ExecuteReader())
                        {
                            // Rows are streamed through a forward-only DataReader rather than
                            // materialising the whole result set in a DataTable.
                            int ordID                          = reader.GetOrdinal("ID");
                            int ordRunID                       = reader.GetOrdinal("RunID");
                            int ordSeg                         = reader.GetOrdinal("Segment");
                            int ordSensorTemperature_c         = reader.GetOrdinal("SensorTemperature_C");
                            int ordViscosity_mPa_S             = reader.GetOrdinal("Viscosity_mPa_S");
                            int ordShearRate_1_S               = reader.GetOrdinal("ShearRate_1_S");
                            int ordShearStress_Pa              = reader.GetOrdinal("ShearStress_Pa");
                            int ordPressureS1_Pa               = reader.GetOrdinal("PressureS1_Pa");
                            int ordPressureS2_Pa               = reader.GetOrdinal("PressureS2_Pa");
                            int ordPressureS3_Pa               = reader.GetOrdinal("PressureS3_Pa");
                            int ordPressureS4_Pa               = reader.GetOrdinal("PressureS4_Pa");
                            int ordMeasurementRawDataTypeId    = reader.GetOrdinal("MeasurementRawDataTypeId");
                            int ordDateTime                    = reader.GetOrdinal("DateTime");
                            while (reader.Read())
                            {
                                // A NULL ID becomes the empty string, so it still takes part in
                                // the interning and in any later segment-map lookup.
                                var rawID = reader.IsDBNull(ordID) ? string.Empty : reader.GetString(ordID);
                                if (idMap.TryGetValue(rawID, out var internedID))
                                    rawID = internedID;
                                else
                                    idMap[rawID] = rawID;
                                // NULL RunID, Segment and numeric cells all become 0.
                                // SensorTemperature_c goes through Math.Round's default
                                // midpoint-to-even rule at two decimals, so 21.456 becomes 21.46
                                // and 21.125 becomes 21.12.
                                measurementRawData.Add(new MeasurementRawData()
                                {
                                    ID                       = rawID,
                                    RunID                    = reader.IsDBNull(ordRunID) ? 0 : reader.GetInt32(ordRunID),
                                    Segment                  = reader.IsDBNull(ordSeg)   ? 0 : reader.GetInt32(ordSeg),
                                    SensorTemperature_c      = Math.Round(reader.IsDBNull(ordSensorTemperature_c) ? 0 : reader.GetDouble(ordSensorTemperature_c), 2),
                                    Viscosity_mPa_S          = reader.IsDBNull(ordViscosity_mPa_S)             ? 0 : reader.GetDouble(ordViscosity_mPa_S),
                                    ShearRate_1_S            = reader.IsDBNull(ordShearRate_1_S)               ? 0 : reader.GetDouble(ordShearRate_1_S),
                                    ShearStress_Pa           = reader.IsDBNull(ordShearStress_Pa)              ? 0 : reader.GetDouble(ordShearStress_Pa),
                                    PressureS1_Pa            = reader.IsDBNull(ordPressureS1_Pa)               ? 0 : reader.GetDouble(ordPressureS1_Pa),
                                    PressureS2_Pa            = reader.IsDBNull(ordPressureS2_Pa)               ? 0 : reader.GetDouble(ordPressureS2_Pa),
                                    PressureS3_Pa            = reader.IsDBNull(ordPressureS3_Pa)               ? 0 : reader.GetDouble(ordPressureS3_Pa),
                                    PressureS4_Pa            = reader.IsDBNull(ordPressureS4_Pa)               ? 0 : reader.GetDouble(ordPressureS4_Pa),
                                    RSquareSlopeFit          = reader.IsDBNull(11)                             ? 0 : reader.GetDouble(11),
                                    MeasurementRawDataTypeId = MeasurementRawDataTypeEnum.FromId(reader.GetInt32(ordMeasurementRawDataTypeId)),
                                    DateTime                 = reader.IsDBNull(ordDateTime) ? string.Empty : reader.GetString(ordDateTime),
                                });
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("DoSelect failed for SQL '" + sql + "': " + ex.Message);
                return new List<MeasurementRawData>();
            }
            return measurementRawData;
        }

        /// <summary>
        /// Reads every JobRun with its protocol names. The query and mapper are chosen by whether
        /// AutoSamplerProtocol exists, and TempCtrlOn is copied from Job before the result is
        /// cached.
        /// </summary>
        public List<JobRunData> GetJobRunData(string filePath)
        {
            var cacheKeyReady = TryGetCacheKey(filePath, out var cacheKey);
            if (cacheKeyReady && TryGetCached(cacheKey, _jobRunDataCache, out var cached))
                return new List<JobRunData>(cached);

            // Files with the AutoSamplerProtocol table also carry the loading, cleaning and
            // recipe details; older files only have the measurement protocol.
            bool hasAutoSamplerProtocolTable = TableExists("AutoSamplerProtocol", filePath);
            string sql = "";
            if (hasAutoSamplerProtocolTable)
            {
                // The INNER JOINs drop any run whose Recipe, measurement, auto-sampler or
                // manual-sampler protocol row is absent. The LEFT JOIN keeps runs without a
                // cleaning protocol and leaves CleaningProtocolName NULL.
                sql = $@"SELECT JobRun.RunId, JobRun.JobId, JobRun.SampleName, JobRun.MeasurementProtocolId,
       MeasurementProtocol.MeasurementProtocolName, AutoSamplerProtocol.AutoSamplerProtocolName,
       CleaningProtocol.CleaningProtocolName, Recipe.Name AS RecipeName, ManualSamplerProtocol.ManualSamplerProtocolName
FROM JobRun
INNER JOIN Recipe ON Recipe.ID = JobRun.RecipeId
INNER JOIN MeasurementProtocol ON MeasurementProtocol.MeasurementProtocolId = JobRun.MeasurementProtocolId
INNER JOIN AutoSamplerProtocol ON AutoSamplerProtocol.AutoSamplerProtocolId = JobRun.AutoSampleLoadingProtocolId
INNER JOIN ManualSamplerProtocol ON ManualSamplerProtocol.ManualSamplerProtocolId = JobRun.ManualSampleLoadingProtocolId
LEFT JOIN CleaningProtocol ON CleaningProtocol.CleaningProtocolId = JobRun.CleaningProtocolId";
            }
            else
            {
                // This shape returns only five columns, so its rows go through the separate
                // MapJobRunDataImportFrommVROCData mapper.
                sql = "Select JobRun.RunId, JobRun.JobId, JobRun.SampleName , JobRun.MeasurementProtocolId , MeasurementProtocol.MeasurementProtocolName FROM JobRun, MeasurementProtocol WHERE MeasurementProtocol.MeasurementProtocolId = JobRun.MeasurementProtocolId";
            }
            var rows = this.DoSelect(sql, filePath).Rows;
            var result = new List<JobRunData>();
            if (rows.Count > 0)
            {
                if (hasAutoSamplerProtocolTable)
                {
                    foreach (DataRow item in rows)
                    {
                        result.Add(_dataMapper.MapJobRunData(item));
                    }
                }
                else
                {
                    foreach (DataRow item in rows)
                    {
                        result.Add(_dataMapper.MapJobRunDataImportFrommVROCData(item));
                    }
                }
            }
            // Copy TempCtrlOn from the matching Job row (Job.ID = JobRun.JobId).
            var jobLookup = this.GetJobData(filePath).ToLookup(d => d.JobId);
            foreach (var jobRun in result)
            {
                // Runs with no Job row keep the mapper's TempCtrlOn. Called from
                // GetMeasurementProcessedData, this Job read is usually served from GetJobData's
                // cache.
                var jobData = jobLookup[jobRun.JobId].FirstOrDefault();
                if (jobData != null)
                    jobRun.TempCtrlOn = jobData.TempCtrlOn;
            }
            // The cached list already carries TempCtrlOn, so cache hits skip the Job pass.
            if (cacheKeyReady)
                SetCached(cacheKey, _jobRunDataCache, result);
            return new List<JobRunData>(result);
        }


        /// <summary>
        /// Returns the rows of the JobRunInfo table for the given file.
        /// </summary>
        public List<JobRunInfoData> GetJobRunInfoData(string filePath)
        {
            // Same cache-then-query pattern as GetJobData, with its own dictionary.
            // GetMeasurementProcessedData and UpdateTargetTempAndShearRate take ChipId, RunUserId
            // and ShearRateToFlowRateFactor from these rows.
            var cacheKeyReady = TryGetCacheKey(filePath, out var cacheKey);
            if (cacheKeyReady && TryGetCached(cacheKey, _jobRunInfoDataCache, out var cached))
                return new List<JobRunInfoData>(cached);

            var rows = this.DoSelect("Select * from JobRunInfo", filePath).Rows;
            var result = new List<JobRunInfoData>();
            if (rows.Count > 0)
            {
                foreach (DataRow item in rows)
                {
                    result.Add(_dataMapper.MapJobRunInfoData(item));
                }
            }
            if (cacheKeyReady)
                SetCached(cacheKey, _jobRunInfoDataCache, result);
            return new List<JobRunInfoData>(result);
        }

        /// <summary>
        /// Reads the whole MeasurementProtocol table. UpdateTargetTempAndShearRate finds rows by
        /// MeasurementProtocolId and reads MeasurementRateTypeId to decide whether the flow-rate
        /// factor applies.
        /// </summary>
        public List<MeasurementProtocolData> GetMeasurementProtocolData(string filePath)
        {
            var cacheKeyReady = TryGetCacheKey(filePath, out var cacheKey);
            if (cacheKeyReady && TryGetCached(cacheKey, _measurementProtocolDataCache, out var cached))
                return new List<MeasurementProtocolData>(cached);

            var rows = this.DoSelect("Select * from MeasurementProtocol", filePath).Rows;
            var result = new List<MeasurementProtocolData>();
            if (rows.Count > 0)
            {
                foreach (DataRow item in rows)
                {
                    result.Add(_dataMapper.MapMeasurementProtocolData(item));
                }
            }
            // Empty tables are cached as empty lists, like the other whole-table getters.
            if (cacheKeyReady)
                SetCached(cacheKey, _measurementProtocolDataCache, result);
            return new List<MeasurementProtocolData>(result);
        }


    }

}
