/*
 * Reads and rewrites the descriptive details of a saved report file, which is opened as a SQLite
 * database. Reading opens the file read-only and checks for a ReportDocInfo table. Without that
 * table, the file goes to GaldeBex.ReportDataReader. With it, the metadata, the chart auto-scale
 * flag and the report type are read with SQL. Updating writes the same metadata fields in one
 * transaction, copying the axis titles onto chart slot A and the auto-scale flag onto every chart.
 * CleanupTempFiles deletes each path in the shared tempFiles collection, logs failures, and then
 * empties it.
 */
using MelreTec.Event;
using RSLicensing.Common;
using MelreTec.Model;
using GaldeBex;
using System;
using System.Data;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.Text;
using Newtonsoft.Json;
using System.Data.SQLite;
using System.Data.Common;

namespace MelreTec.Services
{
    public partial class FileReadWriteService
    {
        /// <summary>
        /// Returns the metadata and report type for either file layout. On the newer layout,
        /// metadata stays null when ReportMetadata has no row, and the auto-scale lookup is then
        /// skipped.
        /// </summary>
        public SavedReportDetails ReadReportFileDetails(string reportFilePath)
        {
            var connectionString = new SQLiteConnectionStringBuilder { DataSource = reportFilePath, Version = 3, ReadOnly = true }.ToString();
            using (var conn = new SQLiteConnection(connectionString))
            {
                conn.Open();

                // 1. Identify if this is 4.0 format (has ReportDocInfo table)
                bool isV4Format = TableExists(conn, "ReportDocInfo");

                if (!isV4Format)
                {
                    // 2. Legacy 3.x format path using GaldeBex
                    var legacyDocData = new GaldeBex.ReportDataReader().Read(reportFilePath);
                    if (legacyDocData.Metadata != null)
                    {
                        // True only when there is at least one chart and every chart auto-scales.
                        // For example, charts with AutoScale true and false give false, and an
                        // empty chart list also gives false.
                        legacyDocData.Metadata.AutoScaleGraph = (legacyDocData.Charts.Count > 0 && legacyDocData.Charts.All(c => c.AutoScale));
                    }
                    return new SavedReportDetails(legacyDocData.Metadata, GaldeBex.ReportDataReader.InferReportType(legacyDocData));
                }

                // 3. Modern 4.0 format path
                GaldeBex.ReportMetadata metadata = null;

                // Get metadata from ReportMetadata table
                using (var cmd = new SQLiteCommand("SELECT XAxis, YAxis, ImageUrl, Reporter, Description FROM ReportMetadata LIMIT 1", conn))
                using (var reader = cmd.ExecuteReader())
                {
                    if (reader.Read())
                    {
                        // The Description column is read into Title, matching how
                        // UpdateReportFileDetails writes Title back to Description.
                        metadata = new GaldeBex.ReportMetadata
                        {
                            XAxis = reader.IsDBNull(0) ? null : reader.GetString(0),
                            YAxis = reader.IsDBNull(1) ? null : reader.GetString(1),
                            ImageUrl = reader.IsDBNull(2) ? null : reader.GetString(2),
                            Reporter = reader.IsDBNull(3) ? null : reader.GetString(3),
                            Title = reader.IsDBNull(4) ? null : reader.GetString(4)
                        };
                    }
                }

                // Get AutoScale from ReportCharts
                if (metadata != null && TableExists(conn, "ReportCharts"))
                {
                    using (var cmd = new SQLiteCommand("SELECT MIN(AutoScale) FROM ReportCharts", conn))
                    {
                        var result = cmd.ExecuteScalar();
                        // MIN is nonzero only if every row is nonzero, so values 1, 1, 0 give 0
                        // and a false flag. An empty ReportCharts table returns NULL, which also
                        // gives false, the same as the legacy rule for no charts.
                        metadata.AutoScaleGraph = (result != null && result != DBNull.Value && System.Convert.ToInt32(result) != 0);
                    }
                }

                // Get Report Type from ReportDocInfo
                GaldeBex.ReportType reportType = default(GaldeBex.ReportType);
                using (var cmd = new SQLiteCommand("SELECT ReportType FROM ReportDocInfo LIMIT 1", conn))
                {
                    var result = cmd.ExecuteScalar() as string;
                    // A missing value, or text that is not a ReportType name, leaves reportType at
                    // its default.
                    if (!string.IsNullOrEmpty(result) && Enum.TryParse(result, out GaldeBex.ReportType parsedType))
                    {
                        reportType = parsedType;
                    }
                }

                return new SavedReportDetails(metadata, reportType);
            }
        }

        /// <summary>
        /// Has no WHERE clause, so it changes every row of ReportMetadata. Null fields are stored
        /// as empty strings, so a later read returns "" rather than null for them.
        /// </summary>
        public void UpdateReportFileDetails(string reportFilePath, GaldeBex.ReportMetadata reportMetadata)
        {
            var connectionString = new SQLiteConnectionStringBuilder { DataSource = reportFilePath, Version = 3 }.ToString();
            using (var conn = new SQLiteConnection(connectionString))
            {
                conn.Open();

                // Disposing the transaction without reaching Commit, for example after a failed
                // statement, discards all three updates together.
                using (var transaction = conn.BeginTransaction())
                {
                    // 1. Update 4.0 Table: ReportMetadata
                    using (var cmd = new SQLiteCommand("UPDATE ReportMetadata SET XAxis = @xaxis, YAxis = @yaxis, ImageUrl = @imageUrl, Reporter = @reporter, Description = @description", conn))
                    {
                        cmd.Parameters.Add("@xaxis", DbType.String).Value = reportMetadata.XAxis ?? string.Empty;
                        cmd.Parameters.Add("@yaxis", DbType.String).Value = reportMetadata.YAxis ?? string.Empty;
                        cmd.Parameters.Add("@imageUrl", DbType.String).Value = reportMetadata.ImageUrl ?? string.Empty;
                        cmd.Parameters.Add("@reporter", DbType.String).Value = reportMetadata.Reporter ?? string.Empty;
                        cmd.Parameters.Add("@description", DbType.String).Value = reportMetadata.Title ?? string.Empty;
                        cmd.ExecuteNonQuery();
                    }

                    // 2. Update 4.0 Table: ReportCharts (Chart A axis titles, AutoScale for all charts)
                    if (TableExists(conn, "ReportCharts"))
                    {
                        // Only the chart in slot A gets the axis titles; other slots keep their
                        // own titles.
                        using (var cmd = new SQLiteCommand("UPDATE ReportCharts SET XAxisTitle = @xaxis, YAxisTitle = @yaxis WHERE Slot = 'A'", conn))
                        {
                            cmd.Parameters.Add("@xaxis", DbType.String).Value = reportMetadata.XAxis ?? string.Empty;
                            cmd.Parameters.Add("@yaxis", DbType.String).Value = reportMetadata.YAxis ?? string.Empty;
                            cmd.ExecuteNonQuery();
                        }
                        
                        using (var cmd = new SQLiteCommand("UPDATE ReportCharts SET AutoScale = @autoScale", conn))
                        {
                            // Only an explicit false stores 0; any other value stores 1 on every
                            // chart row.
                            cmd.Parameters.Add("@autoScale", DbType.Int32).Value = (reportMetadata.AutoScaleGraph != false) ? 1 : 0;
                            cmd.ExecuteNonQuery();
                        }
                    }

                    transaction.Commit();
                }
            }
        }

        private static bool TableExists(SQLiteConnection connection, string tableName)
        {
            using (var cmd = new SQLiteCommand("SELECT count(*) FROM sqlite_master WHERE type = 'table' AND name = @name", connection))
            {
                cmd.Parameters.Add("@name", DbType.String).Value = tableName;
                // count(*) is 0 or 1 for a given name, so any positive result means the table
                // exists.
                return System.Convert.ToInt32(cmd.ExecuteScalar()) > 0;
            }
        }

        public static void CleanupTempFiles()
        {
            foreach (var tempFile in tempFiles)
            {
                try
                {
                    // Paths that were already removed are skipped, so running cleanup a second
                    // time does no harm.
                    if (File.Exists(tempFile))
                    {
                        File.Delete(tempFile);
                    }
                }
                catch (Exception ex)
                {
                    // Handle potential exception if file is in use or not accessible
                    Console.WriteLine($"Failed to delete temporary file: {tempFile}. Error: {ex.Message}");
                }
            }
            // The list is cleared even when some deletions failed, so those files are not tried
            // again by a later call.
            tempFiles.Clear();
        }
    }
}
