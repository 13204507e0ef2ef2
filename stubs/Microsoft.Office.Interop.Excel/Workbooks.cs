// Stand-in for Microsoft.Office.Interop.Excel.Workbooks (Excel's open workbooks), which is not
// available here. Opening reads the file with NPOI.
using System.IO;
using NPOI.SS.UserModel;

namespace Microsoft.Office.Interop.Excel
{
    public class Workbooks
    {
        /// <summary>
        /// Reads an .xls (or .xlsx) workbook.
        /// </summary>
        public Workbook Open(string Filename)
        {
            using (FileStream stream = File.OpenRead(Filename))
            {
                return new Workbook(WorkbookFactory.Create(stream));
            }
        }
    }
}
