/*
 * Runs the GaldeBex report path end to end on files in the per-test folder that TempFolderTests
 * provides. It covers a SQLite report database written with raw SQL, the HTML and CSS the composer
 * stages, the report type the reader infers, and signature fields stamped into a PDF. The database
 * tests all use report.db, so a test needing a second database must release and delete the first.
 */
using System;
using System.Data.SQLite;
using System.IO;
using GaldeBex;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;
using PdfSharp.Pdf.IO;
using Xunit;

namespace MelreTec.Tests
{
    /// <summary>Job 15 (reports): the GaldeBex side, from a report database to report.html and the signed PDF.</summary>
    public class ReportTests : TempFolderTests
    {
        /// <summary>
        /// Creates report.db in the test folder and runs each statement in order on one connection,
        /// so tables exist before their inserts. Returns the file path.
        /// </summary>
        private string MakeDatabase(params string[] sql)
        {
            string path = Path.Combine(_folder, "report.db");
            using (SQLiteConnection connection = new SQLiteConnection("Data Source=" + path + ";Version=3;"))
            {
                connection.Open();
                foreach (string statement in sql)
                {
                    using (SQLiteCommand command = new SQLiteCommand(statement, connection))
                    {
                        command.ExecuteNonQuery();
                    }
                }
            }

            return path;
        }

        /// <summary>
        /// Shear rate and viscosity are TEXT columns while the axis data are REAL, matching what
        /// the inserts below supply.
        /// </summary>
        private const string SeriesTable =
            "CREATE TABLE SeriesData (ID TEXT, SeriesID INTEGER, SeriesName TEXT, SampleName TEXT, RunID INTEGER, " +
            "SensorTemperature_C REAL, ShearRate_1_S TEXT, Viscosity_mPa_S TEXT, Color INTEGER, XAxisData REAL, YAxisData REAL)";

        [Fact]
        public void ComposerWritesTheRowsAndReportTypeOfTheDatabase()
        {
            // Two rows of one series plus an InjectabilityData table. With no stored report type,
            // the reader infers Injectability from the data.
            string db = MakeDatabase(
                SeriesTable,
                "INSERT INTO SeriesData VALUES ('J1', 1, 'Sample Alpha', 'S1', 1, 25.0, '1000', '12.5', -16776961, 1000, 12.5)",
                "INSERT INTO SeriesData VALUES ('J1', 1, 'Sample Alpha', 'S1', 1, 25.2, '2000', '13.75', -16776961, 2000, 13.75)",
                "CREATE TABLE InjectabilityData (SeriesName TEXT, NeedleLength TEXT, InjectionRate TEXT, NewtonianInjectionForce TEXT)",
                "INSERT INTO InjectabilityData VALUES ('Sample Alpha', '12.7', '0.1', '7.5')");

            string staging = Path.Combine(_folder, "staging");
            ComposedReport report = new ReportHtmlComposer().ComposeToFolder(db, staging);

            Assert.Equal(ReportType.Injectability, ReportDataReader.InferReportType(new ReportDataReader().Read(db)));
            string html = File.ReadAllText(Path.Combine(staging, "report.html"));
            Assert.Contains("Sample Alpha", html);
            Assert.Contains("12.5", html);
            Assert.Contains("13.75", html);
            Assert.Contains("Injection Force (N)", html);
            // The template placeholder must be replaced by the body.
            Assert.DoesNotContain("{{BODY}}", html);
            // The boxes the signature fields land on close the page.
            Assert.Equal(3, html.Split("class=\"signature-box\"").Length - 1);
            Assert.True(html.IndexOf("Signed by") < html.IndexOf("Reviewed by") && html.IndexOf("Reviewed by") < html.IndexOf("Approved by"));
            // #fffffe is the near-white RGB 255, 255, 254 that the PDF test draws its anchor boxes
            // in.
            Assert.Contains("background: #fffffe", File.ReadAllText(Path.Combine(staging, "report.css")));
            Assert.True(File.Exists(Path.Combine(staging, "report.css")));
        }

        [Fact]
        public void ReportTypeFollowsTheStoredTypeThenTheData()
        {
            // A database holding only an empty SeriesData table is Basic. ClearAllPools releases
            // pooled connections so report.db is no longer held open and can be deleted.
            Assert.Equal(ReportType.Basic, ReportDataReader.InferReportType(new ReportDataReader().Read(MakeDatabase(SeriesTable))));
            SQLiteConnection.ClearAllPools();
            File.Delete(Path.Combine(_folder, "report.db"));
            // A stored type, here in lower case, decides even without a SeriesData table.
            string db = MakeDatabase(
                "CREATE TABLE ReportDocInfo (SchemaVersion INTEGER, ReportType TEXT, CreatedUtc TEXT, AppVersion TEXT)",
                "INSERT INTO ReportDocInfo VALUES (1, 'intrinsic', '2026-01-02T03:04:05Z', '1.0')");
            Assert.Equal(ReportType.Intrinsic, ReportDataReader.InferReportType(new ReportDataReader().Read(db)));
        }

        [Fact]
        public void NoRowsAndMissingTablesGiveAnEmptyReportNotAnError()
        {
            string db = MakeDatabase(SeriesTable);
            ReportDocumentData document = new ReportDataReader().Read(db);

            Assert.Empty(document.SeriesRows);
            Assert.Empty(document.Charts);
            // With no rows, the body builder writes a notice instead of failing.
            string body = new BasicReportHtmlBuilder().BuildBody(document);
            Assert.Contains("No measurement data rows", body);
        }

        [Fact]
        public void SignatureFieldsLandOnTheAnchorsOfTheLastPage()
        {
            string pdf = Path.Combine(_folder, "report.pdf");
            using (PdfDocument document = new PdfDocument())
            {
                PdfPage page = document.AddPage();
                using (XGraphics graphics = XGraphics.FromPdfPage(page))
                {
                    // Three 150 × 30 boxes in RGB 255, 255, 254 across the page at y = 600,
                    // measured from the top.
                    XBrush anchor = new XSolidBrush(XColor.FromArgb(255, 255, 255, 254));
                    for (int i = 0; i < 3; i++)
                    {
                        graphics.DrawRectangle(anchor, 50 + i * 180, 600, 150, 30);
                    }
                }

                document.Save(pdf);
            }

            // A fresh PDF has no fields. Injection rewrites the same file, which then reports
            // them.
            Assert.False(PdfSignatureFieldInjector.HasSignatureFields(pdf));
            PdfSignatureFieldInjector.InjectSignatureFields(pdf);

            Assert.True(PdfSignatureFieldInjector.HasSignatureFields(pdf));
            using (PdfDocument document = PdfReader.Open(pdf, PdfDocumentOpenMode.Import))
            {
                PdfArray annots = document.Pages[0].Elements.GetArray("/Annots");
                // One annotation per anchor box.
                Assert.Equal(3, annots.Elements.Count);
                PdfArray rect = ((PdfDictionary)((PdfReference)annots.Elements[0]).Value).Elements.GetArray("/Rect");
                double pageHeight = document.Pages[0].Height.Point;
                Assert.Equal(50, rect.Elements.GetReal(0), 1);
                // PDF coordinates rise from the bottom, so the box's lower edge, at 600 + 30 from
                // the top, sits at pageHeight − 630.
                Assert.Equal(pageHeight - 630, rect.Elements.GetReal(1), 1);
            }
        }
    }
}
