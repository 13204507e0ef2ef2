// Stand-in for the Excel file format and save-mode enumerations of Microsoft.Office.Interop.Excel,
// which is not available here.
namespace Microsoft.Office.Interop.Excel
{
    public enum XlFileFormat
    {
        xlOpenXMLWorkbook = 51
    }

    public enum XlSaveAsAccessMode
    {
        xlNoChange = 1
    }
}
