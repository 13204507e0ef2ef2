// Plain stand-in for the DevExpress PDF printer settings: it wraps the chosen printer settings.
using System.Drawing.Printing;

namespace DevExpress.Pdf
{
    public class PdfPrinterSettings
    {
        public PdfPrinterSettings(PrinterSettings settings)
        {
            Settings = settings;
        }

        public PrinterSettings Settings { get; }
    }
}
