// Stand-in for Microsoft.Office.Interop.Excel.Workbook (a workbook open in Excel), which is not
// available here. Saving as xlOpenXMLWorkbook writes an .xlsx with NPOI that holds every sheet
// under its name and every cell's value: numbers (with their number format), text, booleans, and
// the last computed value of formulas.
using System.Collections.Generic;
using System.IO;
using NPOI.SS.UserModel;
using NPOI.XSSF.UserModel;

namespace Microsoft.Office.Interop.Excel
{
    public class Workbook
    {
        private readonly IWorkbook _source;

        internal Workbook(IWorkbook source)
        {
            _source = source;
        }

        /// <summary>
        /// Writes the workbook to Filename as an Office Open XML workbook (.xlsx).
        /// </summary>
        public void SaveAs(string Filename, XlFileFormat FileFormat, XlSaveAsAccessMode AccessMode = XlSaveAsAccessMode.xlNoChange)
        {
            var target = new XSSFWorkbook();
            var styles = new Dictionary<string, ICellStyle>();
            for (int s = 0; s < _source.NumberOfSheets; s++)
            {
                ISheet sheet = _source.GetSheetAt(s);
                ISheet copy = target.CreateSheet(sheet.SheetName);
                foreach (IRow row in sheet)
                {
                    IRow copyRow = copy.CreateRow(row.RowNum);
                    foreach (ICell cell in row)
                    {
                        CellType type = cell.CellType == CellType.Formula ? cell.CachedFormulaResultType : cell.CellType;
                        switch (type)
                        {
                            case CellType.Numeric:
                                ICell number = copyRow.CreateCell(cell.ColumnIndex);
                                number.SetCellValue(cell.NumericCellValue);
                                string format = cell.CellStyle.GetDataFormatString();
                                if (!string.IsNullOrEmpty(format) && format != "General")
                                {
                                    if (!styles.TryGetValue(format, out ICellStyle style))
                                    {
                                        style = target.CreateCellStyle();
                                        style.DataFormat = target.CreateDataFormat().GetFormat(format);
                                        styles.Add(format, style);
                                    }
                                    number.CellStyle = style;
                                }
                                break;
                            case CellType.String:
                                copyRow.CreateCell(cell.ColumnIndex).SetCellValue(cell.StringCellValue);
                                break;
                            case CellType.Boolean:
                                copyRow.CreateCell(cell.ColumnIndex).SetCellValue(cell.BooleanCellValue);
                                break;
                        }
                    }
                }
            }

            using (FileStream stream = File.Create(Filename))
            {
                target.Write(stream);
            }
        }

        /// <summary>
        /// Lets go of the workbook; nothing is saved.
        /// </summary>
        public void Close(bool SaveChanges)
        {
            _source.Close();
        }
    }
}
