/*
 * Imports mVROC Excel workbooks into SQLite. An .xls file is first copied into the ProgramData db
 * folder and converted to .xlsx through Excel automation. The resulting workbook goes to
 * ImportExcelWorkbook together with clariti.db from the application folder and a .db destination
 * named after the workbook. The temporary copies are deleted on success and on handled failure.
 * Static helpers condense model-fit results and averaged true values into summary text, and locate
 * marker rows when a worksheet is parsed.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using OfficeOpenXml;
using Microsoft.Office.Interop.Excel;
using Newtonsoft.Json;
using DataTable = System.Data.DataTable;
using Window = System.Windows.Window;
using MelreTec.Common;
using MelreTec.Model;
using System.Dynamic;
using System.Xml.Serialization;
using System.Data.SqlClient;
using System.IO;
using MelreTec.Event;
using System.Linq.Expressions;
using RSLicensing.Common;


namespace MelreTec.Services
{
    public partial class FileReadWriteService
    {
        /// <summary>
        /// Static, so the same list is shared by every instance of the service.
        /// </summary>
        private static List<string> tempFiles = new List<string>();

        // constants for Open XML Chart creation
        private const string ChartDataSheetName = "Chart Data";
        private const string SeriesColumnName = "Series";
        /// <summary>
        /// Excel rejects sheet names longer than 31 characters.
        /// </summary>
        private const int MaxSheetNameLength = 31;
        /// <summary>
        /// Characters Excel does not allow in a worksheet name.
        /// </summary>
        private static readonly char[] InvalidSheetNameChars = new char[] { '[', ']', ':', '*', '?', '/', '\\' };
        private const string ChartNamespace = "http://schemas.openxmlformats.org/drawingml/2006/chart";
        private const string DrawingNamespace = "http://schemas.openxmlformats.org/drawingml/2006/main";

        // columns that must be written to Excel as text to preserve full precision.
        private static readonly HashSet<string> ExcelTextColumns = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "Start Time (min)",
            "File Index",
            "n @ Gammadot Ref",
            "n @ Sigma Ref",
            "n",
            "K (Pa-s^n)",
            "Mean Ext Hz",
            "Mean On-Chip Temp (C)",
            "Mean Off-Chip Temp (C)",
            "Mean Pressure Rise (kPa)",
            "Mean Extinction Ratio",
            "Mean Pressure (kPa)",
            "Mean Flow Rate (ul/min)",
            "Mean Shear Rate (1/s)",
            "Mean Shear Stress (Pa)",
            "Mean Apparent vis (cP)",
            "Mean Corrected vis (cP)",
            "STDev Flow Rate (ul/min)",
            "Mean Flow Rate Ref Cal (ul/min)",
            "STDev Flow Rate Ref Cal (ul/min)",
            "Mean Shear Rate Ref Cal (1/s)",
            "STDev Shear Rate Ref Cal (1/s)",
            "Mean Shear Stress Ref Cal (Pa)",
            "STDev Shear Stress Ref Cal (Pa)",
            "Mean Apparent vis Ref Cal (cP)",
            "STDev Apparent vis Ref Cal (cP)",
            "Mean Corrected vis Ref Cal (cP)",
            "STDev Corrected vis Ref Cal (cP)"
        };
        /// <summary>
        /// Takes every summary row that shares msd's shear-viscosity key, projects it through
        /// trueValue, and keeps only positive results. It then averages them and rounds to 4
        /// significant digits. For example, the values 0, 2 and 4 average to 3 because the zero is
        /// dropped. If the key has no rows, the lookup yields an empty sequence, and "n/a" is
        /// returned just as when no value is positive.
        /// </summary>
        private static object FormatTrueValue(MeasurementSummaryData msd, ILookup<SummaryRowKey, MeasurementSummaryData> wrmByShearViscosity, Func<MeasurementSummaryData, double> trueValue)
        {
            var NonOrigin = wrmByShearViscosity[SummaryRowKey.ShearViscosity(msd)].Select(trueValue).Where(v => v > 0).ToList();
            return NonOrigin.Any() ? MeasurementSummaryData.ToSignificantDigits(NonOrigin.Average(), 4) : "n/a";
        }

        /// <summary>
        /// Returns null when there is no fit to report. The loop count comes from the model type,
        /// not from the array lengths, so ParamNames and ParamValues must hold at least
        /// GetParameterCount entries. The additional output is appended only while it is Visible.
        /// R² is reported only when ConvergenceString is exactly "Converged".
        /// </summary>
        private static ModelFitSummary SummarizeModelFit(ModelFittingData fit)
        {
            if (fit == null || fit.ModelType == ModelFitType.None)
            {
                return null;
            }

            var parameters = new List<ModelFitParameter>();
            for (int i = 0; i < ModelFittingData.GetParameterCount(fit.ModelType); i++)
            {
                parameters.Add(new ModelFitParameter(fit.ParamNames[i], fit.ParamValues[i].ToSignificantDigits(4)));
            }

            if (fit.AdditionalOutput != null && fit.AdditionalOutput.Visibility == Visibility.Visible)
            {
                parameters.Add(new ModelFitParameter(fit.AdditionalOutput.Name, fit.AdditionalOutput.Value.ToSignificantDigits(4)));
            }

            string rSquared = fit.ConvergenceString == "Converged" ? fit.RSquared.ToSignificantDigits(4) : "n/a";
            return new ModelFitSummary(fit.ModelFunctionName, fit.ConvergenceString, parameters, rSquared);
        }
        /// <summary>
        /// Opens the workbook in Excel and saves it as Open XML beside the source by appending "x",
        /// so "run1.xls" becomes "run1.xlsx". With alerts off, SaveAs overwrites an existing file
        /// without prompting. Exceptions from Open or SaveAs propagate to the caller once the
        /// finally block has run.
        /// </summary>
        public void Convert(string xlsfile)
        {
            Microsoft.Office.Interop.Excel.Application oXL = null;
            Workbooks wkbks = null;
            Workbook wkbk = null;

            try
            {
                // Creating the instance of Microsoft Excel as Object
                oXL = new Microsoft.Office.Interop.Excel.Application();

                // Setting this property false will surpass all the message box display by MS Excel
                oXL.DisplayAlerts = false;

                wkbks = oXL.Workbooks;
                wkbk = wkbks.Open(xlsfile);
                wkbk.SaveAs(xlsfile + "x", XlFileFormat.xlOpenXMLWorkbook, AccessMode: XlSaveAsAccessMode.xlNoChange);
            }
            finally
            {
                // Cleanup
                if (wkbk != null)
                {
                    // Closes without saving the .xls. Errors are swallowed so that the COM release
                    // below still happens.
                    try
                    {
                        wkbk.Close(false);
                    }
                    catch
                    {
                    }
                    if (Marshal.IsComObject(wkbk))
                    {
                        Marshal.ReleaseComObject(wkbk);
                    }
                }

                // The Workbooks collection is held in its own variable so it can be released
                // explicitly. An unreleased COM reference can keep the Excel process running after
                // Quit.
                if (wkbks != null)
                {
                    if (Marshal.IsComObject(wkbks))
                    {
                        Marshal.ReleaseComObject(wkbks);
                    }
                }

                if (oXL != null)
                {
                    try
                    {
                        // Quit runs after the workbook and collection references are released. Its
                        // errors are ignored for the same reason as Close.
                        oXL.Quit();
                    }
                    catch
                    {
                    }
                    if (Marshal.IsComObject(oXL))
                    {
                        Marshal.ReleaseComObject(oXL);
                    }
                }
            }
        }

        /// <summary>
        /// Scans column 1 from startRow to the last used row and compares trimmed cell text with an
        /// exact, case-sensitive match. An empty sheet has a null Dimension, so lastRow is 0 and
        /// the method throws immediately.
        /// </summary>
        private static int FindMarkerRow(ExcelWorksheet workSheet, int startRow, string marker)
        {
            int lastRow = workSheet.Dimension?.End.Row ?? 0;
            for (int row = startRow; row <= lastRow; row++)
            {
                if (workSheet.Cells[row, 1].Text.Trim().Equals(marker))
                {
                    return row;
                }
            }

            // Reaching here means the marker is absent. The message reaches the user through
            // ImportFromExcelIntoSqlite's catch block.
            throw new Exception("Not a valid mVROC file. Please choose another.");
        }
        /// <summary>
        /// The name is reduced to its base name, so either "run1.xls" or "run1.xlsx" deletes
        /// db\run1.xlsx.
        /// </summary>
        public void RemoveTempXLSXFile(string excelFileName)
        {
            var xlsxPath = @"C:\ProgramData\MelreTec Clariti\db\" + Path.GetFileNameWithoutExtension(excelFileName) + ".xlsx";
            if (File.Exists(xlsxPath))
                File.Delete(xlsxPath);
        }

        /// <summary>
        /// Deletes the copied original under its full file name, extension included.
        /// </summary>
        public void RemoveTempExcelFiles(string excelFileName)
        {
            var destinationExcelFile = @"C:\ProgramData\MelreTec Clariti\db\" + excelFileName;
            if (File.Exists(destinationExcelFile))
                File.Delete(destinationExcelFile);
        }

        /// <summary>
        /// Returns false after showing a dialog when the copy or the import fails. A conversion
        /// failure is rethrown instead, after both temporary files have been cleaned up.
        /// </summary>
        public bool ImportFromExcelIntoSqlite(String excelFileName, String dirPath, String destination)
        {
            var excelFilePath = dirPath + @"\" + excelFileName;
            var excelFile = new FileInfo(excelFilePath);

            // An ".xls" extension in any case goes through conversion.
            if (string.Equals(Path.GetExtension(excelFileName), ".xls", StringComparison.OrdinalIgnoreCase))
            {
                //Copy the file into the db folder
                var destinationExcelFile = @"C:\ProgramData\MelreTec Clariti\db\" + excelFileName;

                // Copy the source to the destination. Overwrite anything that's already there.
                try
                {
                    // Overwriting lets a repeated import of the same file name replace the earlier
                    // copy.
                    File.Copy(excelFilePath, destinationExcelFile, true);
                }
                catch (Exception e)
                {
                    var dialogService = new DialogService();
                    dialogService.ShowErrorMessage("Could not copy '" + destinationExcelFile + "': " + e.Message);
                    return false;
                }

                //To convert an .xls into .xlsx. Delete after we're done.
                if (File.Exists(destinationExcelFile))
                {
                    try
                    {
                        Convert(destinationExcelFile);
                    }
                    catch
                    {
                        // Removes any partial .xlsx before the exception escapes. The finally
                        // block then deletes the copied .xls as well.
                        RemoveTempXLSXFile(excelFileName);
                        throw;
                    }
                    finally
                    {
                        RemoveTempExcelFiles(excelFileName);
                    }

                    // From here on, the import reads the converted copy in the db folder, not the
                    // file the user chose.
                    excelFile = new FileInfo(@"C:\ProgramData\MelreTec Clariti\db\" + Path.GetFileNameWithoutExtension(excelFileName) + ".xlsx");
                }
                else //we were unable to copy the excel file.
                {
                    var dialogService = new DialogService();
                    dialogService.ShowErrorMessage("Unable to copy the mVROC .xls file");

                    return false;
                }
            }

            //Import the excel file into sqlite db
            try
            {
                // Takes the workbook's base name, so "run1.xls" imports into db\run1.db.
                var destinationFile = @"C:\ProgramData\MelreTec Clariti\db\" + Path.GetFileNameWithoutExtension(excelFileName) + ".db";
                ImportExcelWorkbook(excelFile, AppDomain.CurrentDomain.BaseDirectory + @"clariti.db", destinationFile);
            }
            catch (Exception e)
            {
                var dialogService = new DialogService();
                dialogService.ShowErrorMessage(e.Message);
                // The converted .xlsx is removed on failure here and on success below, so no
                // temporary workbook is left after a handled error.
                RemoveTempXLSXFile(excelFileName);
                return false;
            }

            RemoveTempXLSXFile(excelFileName);
            return true;
        } 
    }
}
