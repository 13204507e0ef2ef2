/*
 * Runs the program's workbook import, table export, report chart-table writing and audit trail
 * against real files and databases. Each test builds its input, hands it to FileReadWriteService
 * or AuditRepository, then reads the result back through DataRepository, EPPlus, File.ReadAllLines
 * or GaldeBex's ReportDataReader. Input is either a workbook made with EPPlus or NPOI, a list of
 * row dictionaries, or chart objects. The workbook tests share one cell list from MvrocCells,
 * written by WriteXlsx and imported by ImportWorkbook into a database in the base class's temp
 * folder. The audit test works on the machine-wide audit store, so it isolates its rows by an
 * event type made unique per run.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using GaldeBex;
using MelreTec.Repositories;
using MelreTec.Services;
using OfficeOpenXml;
using Xunit;

namespace MelreTec.Tests
{
    /// <summary>
    /// Jobs 2 (load data), 13 (export), 15 (reports) and 16 (audit trail) through the
    /// services and repositories, on data made in a temp folder.
    /// </summary>
    public class ServicesTests : TempFolderTests
    {
        // ---- Job 16: audit trail ----

        [Fact]
        public void AuditTrailRecordsEventsAndListsThemFilteredAndPagedNewestFirst()
        {
            // The audit database lives where the program keeps it (CommonApplicationData); the
            // event type is unique to this run, so the filter sees only these rows.
            string type = "SvcTest" + Guid.NewGuid().ToString("N");
            // The finally block closes the connection even when an assertion fails, and the code
            // after it then tests how the closed repository behaves.
            var repository = new AuditRepository();
            try
            {
                repository.AddAuditEvent(type + "Start", "tester", "first", "extra");
                // The batch call takes one user name for every pair, so both Batch rows are
                // written as "tester" like the single adds.
                repository.AddAuditEvents(new List<(string, string)> { (type + "Batch", "second"), (type + "Batch", "third") }, "tester");
                // This type does not begin with the run's type, so it checks that the filter
                // leaves unrelated rows out.
                repository.AddAuditEvent("Other" + Guid.NewGuid().ToString("N"), "tester", "not matched");

                // As AuditViewModel asks: one max id pins the count and the pages.
                int maxId = repository.GetLatestAuditEventId();
                DateTime today = DateTime.Today;
                // The filter is not an exact match: the bare type picks up the Start row and both
                // Batch rows, giving 3, while type + "Batch" gives 2.
                Assert.Equal(3, repository.GetAuditEventCount(today, today, type, maxId));
                Assert.Equal(2, repository.GetAuditEventCount(today, today, type + "Batch", maxId));
                // A range from three days back to yesterday excludes every row written today, so
                // the count is 0.
                Assert.Equal(0, repository.GetAuditEventCount(today.AddDays(-3), today.AddDays(-1), type, maxId));

                // A limit of 2 at offsets 0 and 2 splits the three matching rows into pages of two
                // and one. Newest first puts the last-written "third" at the head of page 1 and
                // leaves the first-written Start row alone on page 2.
                DataTable page1 = repository.GetAuditEvents(today, today, type, 2, 0, maxId);
                DataTable page2 = repository.GetAuditEvents(today, today, type, 2, 2, maxId);
                Assert.Equal(new[] { "third", "second" }, page1.Rows.Cast<DataRow>().Select(r => r["Description"].ToString()));
                DataRow first = Assert.Single(page2.Rows.Cast<DataRow>());
                Assert.Equal("first", first["Description"]);
                Assert.Equal("extra", first["AdditionalInfo"]);
                Assert.Equal("tester", first["UserName"]);
                // Only the date part of the stored timestamp is compared.
                Assert.Equal(today, Convert.ToDateTime(first["Timestamp"]).Date);

                // Rows added after the snapshot stay out of the pinned pages.
                repository.AddAuditEvent(type + "Late", "tester", "late");
                // With the old maxId the Late row's larger id stays out, so the count is still 3;
                // a fresh latest id takes it in and gives 4.
                Assert.Equal(3, repository.GetAuditEventCount(today, today, type, maxId));
                Assert.Equal(4, repository.GetAuditEventCount(today, today, type, repository.GetLatestAuditEventId()));
            }
            finally
            {
                repository.CloseConnection();
            }

            // A closed repository skips writes and lists nothing instead of throwing.
            repository.AddAuditEvent(type + "Closed", "tester", "skipped");
            Assert.Equal(0, repository.GetAuditEvents(DateTime.Today, DateTime.Today, type).Rows.Count);
            // Reopening the store lets the count be read. A result of 0 shows the "Closed" row was
            // never written, not merely filtered out. The repository is then closed again.
            repository.EnsureDatabaseExists();
            Assert.Equal(0, repository.GetAuditEventCount(DateTime.Today, DateTime.Today, type + "Closed"));
            repository.CloseConnection();
        }

        // ---- Job 2: load data ----

        [Fact]
        public void ImportedMvrocWorkbookIsReadBackAsJobRunAndSegments()
        {
            // ImportWorkbook names the database after the workbook, here run7.db. The CustomName
            // assertion below shows that the import joins the file name with the syringe size "5"
            // from the Summary sheet.
            string dbPath = ImportWorkbook(WriteXlsx("run7.xlsx", MvrocCells("A05")));

            var repository = new DataRepository(new DataMapper());
            var segments = repository.GetMeasurementProcessedData(dbPath).OrderBy(s => s.Segment).ToList();
            Assert.Equal(new[] { 1, 2 }, segments.Select(s => s.Segment));
            // Column 8 of each Summary segment row is 1.0 + 0.2 * segment, which gives 1.2 and
            // 1.4.
            Assert.Equal(new[] { 1.2, 1.4 }, segments.Select(s => s.Viscosity_mPa_S));
            Assert.All(segments, s => Assert.Equal("Sample 7", s.SampleName));
            Assert.All(segments, s => Assert.Equal("run7_5mlSyringeSize", s.CustomName));
            Assert.All(segments, s => Assert.Equal("A05", s.ChipId));
            // The Summary time stamp cell "03_04_2021 10h15m30s" comes back as this ISO text in
            // the segment's ID.
            Assert.Equal("2021-03-04T10:15:30.000Z", segments[0].ID);

            var run = Assert.Single(repository.GetJobRunData(dbPath));
            Assert.Equal("P1", run.MeasurementProtocolName);
            Assert.Equal(1, run.TempCtrlOn);
            Assert.Equal("A05", Assert.Single(repository.GetJobRunInfoData(dbPath)).ChipId);

            // Each segment sheet holds two blocks of rows, raw type 0 and 1.
            var raw = repository.GetMeasurementRawDataWithIdList(dbPath, "Segment = 2");
            // The filter is passed as a condition string. Segment 2's sheet has raw rows at 3, 4
            // and 6, and their shear rate column is segment * 250 + i + 1, which gives 501, 502
            // and 503.
            Assert.Equal(3, raw.Count);
            Assert.Equal(new[] { 501.0, 502.0, 503.0 }, raw.Select(r => r.ShearRate_1_S));
        }

        [Fact]
        public void XlsWorkbookIsConvertedThroughTheExcelStandInAndImported()
        {
            // The same cells are written as a legacy .xls with NPOI, whose rows and cells are
            // zero-based, hence the -1 on the one-based Cell coordinates.
            string xlsPath = Path.Combine(_folder, "run8.xls");
            var workbook = new NPOI.HSSF.UserModel.HSSFWorkbook();
            foreach (var sheet in MvrocCells("B12").GroupBy(c => c.Sheet))
            {
                var target = workbook.CreateSheet(sheet.Key);
                foreach (var cell in sheet)
                {
                    // GetRow returns null for a row not yet made, so the row is created on first
                    // use and later cells of that row reuse it.
                    var row = target.GetRow(cell.Row - 1) ?? target.CreateRow(cell.Row - 1);
                    row.CreateCell(cell.Column - 1).SetCellValue(cell.Text);
                }
            }
            using (var stream = File.Create(xlsPath))
            {
                workbook.Write(stream);
            }

            // The import then reads xlsPath + "x", so the conversion must leave a run8.xlsx beside
            // the .xls.
            new FileReadWriteService().Convert(xlsPath);
            string dbPath = ImportWorkbook(xlsPath + "x");

            var segments = new DataRepository(new DataMapper()).GetMeasurementProcessedData(dbPath);
            Assert.Equal(2, segments.Count);
            Assert.All(segments, s => Assert.Equal("B12", s.ChipId));
        }

        /// <summary>
        /// Each case breaks one check: A05 loses the Segment marker cell, and X99 keeps the marker
        /// but carries another sensor ID. Both must give the same message.
        /// </summary>
        [Theory]
        [InlineData("A05", false)]
        [InlineData("X99", true)]
        public void WorkbookWithoutMarkerRowOrMvrocSensorIsRefusedWithItsMessage(string sensorId, bool keepSegmentMarker)
        {
            // Only the Summary cell reading "Segment" is dropped, and only when keepSegmentMarker
            // is false.
            var cells = MvrocCells(sensorId).Where(c => keepSegmentMarker || !(c.Sheet == "Summary" && c.Text == "Segment")).ToList();
            string xlsxPath = WriteXlsx("bad.xlsx", cells);
            string dbPath = Path.Combine(_folder, "bad.db");

            var error = Assert.Throws<Exception>(() => new FileReadWriteService().ImportExcelWorkbook(new FileInfo(xlsxPath), ShippedTemplate, dbPath));
            Assert.Equal("Not a valid mVROC file. Please choose another.", error.Message);
            // A refused import must leave no database file at the target path.
            Assert.False(File.Exists(dbPath));
        }

        // ---- Job 13: export ----

        [Fact]
        public void CsvAndExcelExportHoldTheRowsAndColumnsGiven()
        {
            // The first row holds a comma, double quotes and a null value, so CSV quoting and
            // empty cells are both exercised.
            var rows = new List<Dictionary<string, object>>
            {
                new Dictionary<string, object> { { "Sample", "Water, 25 \"C\"" }, { "Run ID", 1 }, { "Shear Rate (1/s)", 1500.5 }, { "n", null } },
                new Dictionary<string, object> { { "Sample", "Oil" }, { "Run ID", 2 }, { "Shear Rate (1/s)", 20.25 }, { "n", "0.85" } }
            };
            var service = new FileReadWriteService();
            string csvPath = Path.Combine(_folder, "export.csv");
            string xlsxPath = Path.Combine(_folder, "export.xlsx");

            service.WriteExportFile(csvPath, rows, false);
            service.WriteExportFile(xlsxPath, rows, true);

            // The header follows the keys' insertion order. A field holding a comma or quote is
            // wrapped in quotes with inner quotes doubled, and null becomes an empty field.
            Assert.Equal(new[]
            {
                "Sample,Run ID,Shear Rate (1/s),n",
                "\"Water, 25 \"\"C\"\"\",1,1500.5,",
                "Oil,2,20.25,0.85"
            }, File.ReadAllLines(csvPath));

            using (var package = new ExcelPackage(new FileInfo(xlsxPath)))
            {
                var sheet = package.Workbook.Worksheets["Sheet 1"];
                Assert.Equal(new object[] { "Sample", "Run ID", "Shear Rate (1/s)", "n" }, Enumerable.Range(1, 4).Select(c => sheet.Cells[1, c].Value));
                // EPPlus returns stored numbers as double, so Run ID 1 reads back as 1.0, and a
                // null value leaves the cell empty.
                Assert.Equal(new object[] { "Water, 25 \"C\"", 1.0, 1500.5, null }, Enumerable.Range(1, 4).Select(c => sheet.Cells[2, c].Value));
                // "n" is one of the columns kept as text to hold full precision.
                Assert.Equal(new object[] { "Oil", 2.0, 20.25, "0.85" }, Enumerable.Range(1, 4).Select(c => sheet.Cells[3, c].Value));
                // The last used row is 3: one header row plus two data rows.
                Assert.Equal(3, sheet.Dimension.End.Row);
            }
        }

        [Fact]
        public void SeriesExportJoinsTheColumnsOfAllSeriesBehindTheSeriesColumn()
        {
            // The two series have different column sets, Viscosity only in A and Temp only in B.
            var sheets = new List<ExportSeriesSheet>
            {
                new ExportSeriesSheet { SeriesName = "A", Rows = new List<Dictionary<string, object>> { new Dictionary<string, object> { { "Run ID", 1 }, { "Viscosity", 2.5 } } } },
                new ExportSeriesSheet { SeriesName = "B", Rows = new List<Dictionary<string, object>> { new Dictionary<string, object> { { "Run ID", 2 }, { "Temp", 25 } } } }
            };
            string csvPath = Path.Combine(_folder, "series.csv");

            new FileReadWriteService().WriteSeriesExportFile(csvPath, sheets, false);

            // The columns are the union in first-seen order behind Series, and a column a series
            // lacks is left empty.
            Assert.Equal(new[] { "Series,Run ID,Viscosity,Temp", "A,1,2.5,", "B,2,,25" }, File.ReadAllLines(csvPath));
        }

        // ---- Job 15: reports ----

        [Fact]
        public void ReportChartTablesWrittenByTheServiceAreReadBackByGaldeBex()
        {
            // CreateReportDatabase reads each series' WPF colour, so only its chart-table step runs
            // here; the rest of the report database is GaldeBex's side (ReportTests).
            string path = Path.Combine(_folder, "report.sqlite");
            // Only YMin and YMax are set; XMin and XMax stay null and are checked as null on
            // read-back.
            var chartA = new ReportChartData { Slot = "A", Title = "Viscosity", XAxisTitle = "Shear Rate (1/s)", YAxisTitle = "Viscosity (mPa s)", XLogarithmic = true, YMin = 0.5, YMax = 12, AutoScale = false };
            // The unchecked cast is needed because 0xFF336699 is above int.MaxValue, so it is held
            // as a negative int and must round-trip unchanged.
            var series = new ReportChartSeriesData { SeriesName = "S1", ColorArgb = unchecked((int)0xFF336699), MarkerSize = 8, MarkerKind = "Square", IsLine = false, ShowErrorbar = true };
            series.Points.Add(new ReportChartPointData { X = 10, Y = 1.5, ErrorValue = 0.1 });
            series.Points.Add(new ReportChartPointData { X = 100, Y = 1.2, ErrorValue = 0.05 });
            chartA.Series.Add(series);
            var chartB = new ReportChartData { Slot = "B", Title = "Compare", AutoScale = true };

            // The using block closes the connection before ReportDataReader opens the same file.
            SQLiteConnection.CreateFile(path);
            using (var connection = new SQLiteConnection("Data Source=" + path + ";Version=3"))
            {
                connection.Open();
                // The null entry between the two charts is passed through, and the read-back lists
                // only slots A and B.
                FileReadWriteService.WriteReportSchemaV2Tables(connection, ReportType.Intrinsic, new List<ReportChartData> { chartA, null, chartB });
            }

            ReportDocumentData document = new ReportDataReader().Read(path);
            // The version written by the V2 writer is 2.
            Assert.Equal(2, document.DocInfo.SchemaVersion);
            // The stored type wins over the compare chart in slot B.
            Assert.Equal(ReportType.Intrinsic, ReportDataReader.InferReportType(document));
            Assert.Equal(new[] { "A", "B" }, document.Charts.Select(c => c.Slot));
            ReportChartData read = document.Charts[0];
            Assert.Equal(("Viscosity", "Shear Rate (1/s)", true, false), (read.Title, read.XAxisTitle, read.XLogarithmic, read.YLogarithmic));
            Assert.Equal((null, null, 0.5, 12.0, false), (read.XMin, read.XMax, read.YMin, read.YMax, read.AutoScale));
            ReportChartSeriesData readSeries = Assert.Single(read.Series);
            Assert.Equal(("S1", unchecked((int)0xFF336699), "Square", true), (readSeries.SeriesName, readSeries.ColorArgb, readSeries.MarkerKind, readSeries.ShowErrorbar));
            Assert.Equal(new[] { (10.0, 1.5, 0.1), (100.0, 1.2, 0.05) }, readSeries.Points.Select(p => (p.X, p.Y, p.ErrorValue)));
            Assert.True(document.Charts[1].AutoScale);
            Assert.Empty(document.Charts[1].Series);
        }

        // ---- helpers: an mVROC workbook and the program's template database ----

        private record Cell(string Sheet, int Row, int Column, string Text);

        /// <summary>
        /// The Summary sheet (header fields, two segment rows, the protocol with two steps) and
        /// one sheet per segment with two blocks of raw rows.
        /// </summary>
        private static List<Cell> MvrocCells(string sensorId)
        {
            // Header labels sit in column 1 with values in column 2, in rows 1-6. The Segment
            // marker at row 14 heads segment rows 15-16, the protocol name is at row 18, and the
            // flow-rate header at row 19 heads step rows 20-21.
            var cells = new List<Cell>
            {
                new Cell("Summary", 1, 1, "Sample ID:"), new Cell("Summary", 1, 2, "Sample 7"),
                new Cell("Summary", 2, 1, "Sensor ID:"), new Cell("Summary", 2, 2, sensorId),
                new Cell("Summary", 3, 1, "Time Stamp:"), new Cell("Summary", 3, 2, "03_04_2021 10h15m30s"),
                new Cell("Summary", 4, 1, "Syringe Size, ml:"), new Cell("Summary", 4, 2, "5"),
                new Cell("Summary", 5, 1, "Flow Channel Depth, um:"), new Cell("Summary", 5, 2, "50"),
                new Cell("Summary", 6, 1, "Full Scale Pressure, Pa:"), new Cell("Summary", 6, 2, "10000"),
                new Cell("Summary", 14, 1, "Segment"),
                new Cell("Summary", 18, 1, "Measurement Protocol Name:"), new Cell("Summary", 18, 2, "P1"),
                new Cell("Summary", 19, 1, "Flow Rate, ul/min"),
            };
            for (int segment = 1; segment <= 2; segment++)
            {
                // Segment 1 goes to row 15 and segment 2 to row 16, directly under the marker.
                int row = 14 + segment;
                // Empty strings mark cells to leave blank; the Where below drops them, so those
                // columns have no cell at all.
                string[] values = { segment.ToString(), "25.5", "", "10", "200", "50", "1000", (1.0 + 0.2 * segment).ToString("0.0"), "", "", "0.99" };
                cells.AddRange(values.Select((v, i) => new Cell("Summary", row, i + 1, v)).Where(c => c.Text != ""));
                // Step rows: rate, measurement time, wait time, temperature.
                cells.AddRange(new[] { "10", "30", "5", "25" }.Select((v, i) => new Cell("Summary", 19 + segment, i + 1, v)));

                string sheet = "Segment " + segment;
                cells.Add(new Cell(sheet, 1, 1, "Time"));
                int[] blockRows = { 3, 4, 6 };
                for (int i = 0; i < blockRows.Length; i++)
                {
                    // Time is 0.0, 0.5 and 1.0 for the three rows, and for segment 1 the shear
                    // rate column is 251, 252 and 253.
                    string[] raw = { (0.5 * i).ToString("0.0"), "25.4", (segment * 250 + i + 1).ToString(), "100", "1.3", "0.98", "1", "2", "3", "4" };
                    cells.AddRange(raw.Select((v, c) => new Cell(sheet, blockRows[i], c + 1, v)));
                }
            }
            return cells;
        }

        /// <summary>
        /// EPPlus indexes are one-based like Cell, so coordinates go in unchanged, and every value
        /// is stored as text that the import must parse.
        /// </summary>
        private string WriteXlsx(string name, IEnumerable<Cell> cells)
        {
            string path = Path.Combine(_folder, name);
            using (var package = new ExcelPackage())
            {
                foreach (var sheet in cells.GroupBy(c => c.Sheet))
                {
                    var target = package.Workbook.Worksheets.Add(sheet.Key);
                    foreach (var cell in sheet)
                    {
                        target.Cells[cell.Row, cell.Column].Value = cell.Text;
                    }
                }
                package.SaveAs(new FileInfo(path));
            }
            return path;
        }

        /// <summary>The empty measurement database that ships beside the program.</summary>
        private static readonly string ShippedTemplate = AppDomain.CurrentDomain.BaseDirectory + "clariti.db";

        /// <summary>
        /// Imports as ImportFromExcelIntoSqlite does after copying or converting the workbook:
        /// into a copy of the shipped template.
        /// </summary>
        private string ImportWorkbook(string workbookPath)
        {
            // The database is named after the workbook without its extension, so run8.xlsx becomes
            // run8.db in the temp folder.
            string dbPath = Path.Combine(_folder, Path.GetFileNameWithoutExtension(workbookPath) + ".db");
            new FileReadWriteService().ImportExcelWorkbook(new FileInfo(workbookPath), ShippedTemplate, dbPath);
            return dbPath;
        }
    }
}
