// Stand-in for Microsoft.Office.Interop.Excel.Application (the Excel program itself, driven over
// COM), which is not available here. Workbooks are read and written with NPOI instead.
namespace Microsoft.Office.Interop.Excel
{
    public class Application
    {
        public Application()
        {
            Workbooks = new Workbooks();
        }

        /// <summary>
        /// Kept for the callers; no dialog is ever shown here.
        /// </summary>
        public bool DisplayAlerts { get; set; }

        public Workbooks Workbooks { get; }

        /// <summary>
        /// There is no separate program to end.
        /// </summary>
        public void Quit()
        {
        }
    }
}
