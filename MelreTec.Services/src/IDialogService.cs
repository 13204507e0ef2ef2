using System.Windows.Forms;

namespace MelreTec.Services
{
    // What the user chose in a yes/no/cancel dialog about unsaved changes.
    public enum SaveChangesChoice { Save, Discard, Cancel }

    // What the user chose in a one-series/one-per-run/cancel dialog.
    public enum SeriesSplitChoice { OneSeries, OnePerRun, Cancel }

    // What to do about an unexpected error: keep working where you are,
    // or close the application.
    public enum UnhandledErrorChoice { KeepWorking, Close }

    /// <summary>
    /// The Show overloads return the WinForms DialogResult, while the Confirm methods return a bool
    /// or a choice enum.
    /// </summary>
    public interface IDialogService
    {
        DialogResult Show(string pMessage);
        DialogResult Show(string pMessage, string pWindowTitle, MessageBoxButtons pButtons, MessageBoxIcon pIcon);
        DialogResult Show(string pMessage, string pWindowTitle, MessageBoxButtons pButtons, MessageBoxIcon pIcon, MessageBoxDefaultButton pDefaultButton);
        DialogResult ShowErrorMessage(string pMessage);
        DialogResult ShowErrorMessage(string pMessage, string pWindowTitle);

        void ShowInformation(string pHeading, string pBody);
        void ShowWarning(string pHeading, string pBody);
        /// <summary>
        /// pDetails defaults to null, so callers may leave out extra detail.
        /// </summary>
        void ShowError(string pHeading, string pBody, string pDetails = null);

        // Yes/No style confirmations. pConfirmLabel and pCancelLabel are the
        // button captions.
        bool Confirm(string pHeading, string pBody, string pConfirmLabel,
            bool pDestructive = false, string pCancelLabel = "Cancel");

        bool ConfirmWarning(string pHeading, string pBody, string pConfirmLabel,
            string pCancelLabel = "Cancel");
        /// <summary>
        /// Cancel is a separate outcome from Discard, so code that checks only for Save treats the
        /// two alike.
        /// </summary>
        SaveChangesChoice ConfirmSaveChanges(string pHeading, string pBody,
            string pSaveLabel = "Save", string pDiscardLabel = "Don't save",
            string pCancelLabel = "Cancel");
        /// <summary>
        /// Cancel is a separate outcome here too, apart from the two split options.
        /// </summary>
        SeriesSplitChoice ConfirmSeriesSplit(string pHeading, string pBody,
            string pOneSeriesLabel = "One series", string pPerRunLabel = "One per run",
            string pCancelLabel = "Cancel");
        /// <summary>
        /// Unlike ShowError, this method requires pDetails and returns the user's choice.
        /// </summary>
        UnhandledErrorChoice ShowUnhandledError(string pHeading, string pBody, string pDetails);
    }
}
