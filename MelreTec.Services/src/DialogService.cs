/*
 * Turns message-box-style calls and higher-level prompts into MessageDialogRequest objects, hands
 * each one to MessageDialog.ShowModal, and returns the DialogResult it gets back or translates it.
 * The legacy Show and ShowErrorMessage overloads all end in the five-argument Show. That method
 * maps the MessageBoxIcon to a dialog kind and the MessageBoxButtons value to a labelled button
 * set. The newer methods build their own button lists and fold the result into a bool, a choice
 * enum or nothing. Each call builds a new request, and the class keeps no state besides one label
 * constant. In every request that has a cancel-flagged button next to other buttons, the
 * cancel-flagged button is added first.
 */
using MelreTec.Services.Dialogs;
using System;
using System.Linq;
using System.Windows.Forms;

namespace MelreTec.Services
{
    public class DialogService : IDialogService
    {
        /// <summary>
        /// Used as the Cancel text for the Confirm variants, ConfirmSaveChanges, ConfirmSeriesSplit
        /// and the legacy OKCancel, YesNoCancel and RetryCancel sets, unless a caller passes its
        /// own label.
        /// </summary>
        private const string DefaultCancelLabel = "Cancel";
        #region Show 


        public DialogResult Show(string pMessage)
        {
            // A null title, a single OK button and MessageBoxIcon.None, which MapKind turns into
            // MessageDialogKind.None.
            return Show(pMessage, null, MessageBoxButtons.OK, MessageBoxIcon.None);
        }

        public DialogResult ShowErrorMessage(string pMessage)
        {
            // The title is fixed to "Error"; use the two-argument overload to supply one.
            return Show(pMessage, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }

        public DialogResult ShowErrorMessage(string pMessage, string pWindowTitle)
        {
            return Show(pMessage, pWindowTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);
        }

        #endregion

        public DialogResult Show(string pMessage, string pWindowTitle, MessageBoxButtons pButtons, MessageBoxIcon pIcon)
        {
            // Button1 becomes index 0 in AddLegacyButtons, so the first button in MessageBox order
            // is the default.
            return Show(pMessage, pWindowTitle, pButtons, pIcon, MessageBoxDefaultButton.Button1);
        }

        public DialogResult Show(string pMessage, string pWindowTitle, MessageBoxButtons pButtons, MessageBoxIcon pIcon, MessageBoxDefaultButton pDefaultButton)
        {
            var request = new MessageDialogRequest
            {
                Heading = pWindowTitle,
                Body = pMessage,
                Kind = MapKind(pIcon)
            };
            // The legacy button set is added only after the request exists, because
            // AddLegacyButtons appends to its Buttons list.
            AddLegacyButtons(request, pButtons, pDefaultButton);
            // The dialog's DialogResult is returned unchanged, unlike the newer methods, which
            // translate it into a bool or an enum.
            return MessageDialog.ShowModal(request);
        }

        public void ShowInformation(string pHeading, string pBody)
        {
            // The result of the dialog is discarded, and no details text is passed.
            ShowSingleButton(pHeading, pBody, MessageDialogKind.Information, null);
        }

        public void ShowWarning(string pHeading, string pBody)
        {
            ShowSingleButton(pHeading, pBody, MessageDialogKind.Warning, null);
        }

        public void ShowError(string pHeading, string pBody, string pDetails = null)
        {
            ShowSingleButton(pHeading, pBody, MessageDialogKind.Error, pDetails);
        }

        public bool Confirm(string pHeading, string pBody, string pConfirmLabel, bool pDestructive = false, string pCancelLabel = DefaultCancelLabel)
        {
            // pDestructive picks the Destructive kind, which the private Confirm then also uses to
            // give the confirm button the Danger style.
            return Confirm(pHeading, pBody, pConfirmLabel,
                pDestructive ? MessageDialogKind.Destructive : MessageDialogKind.Question, pCancelLabel);
        }

        public bool ConfirmWarning(string pHeading, string pBody, string pConfirmLabel, string pCancelLabel = DefaultCancelLabel)
        {
            return Confirm(pHeading, pBody, pConfirmLabel, MessageDialogKind.Warning, pCancelLabel);
        }

        /// <summary>
        /// Shared by Confirm and ConfirmWarning, so the kind alone decides the style of the confirm
        /// button.
        /// </summary>
        private static bool Confirm(string pHeading, string pBody, string pConfirmLabel, MessageDialogKind kind, string pCancelLabel)
        {
            // Only Destructive gives a Danger button; Question and Warning both get Primary.
            bool destructive = kind == MessageDialogKind.Destructive;
            var request = new MessageDialogRequest
            {
                Heading = pHeading,
                Body = pBody,
                Kind = kind
            };
            request.Buttons.Add(new MessageDialogButton(pCancelLabel, DialogResult.Cancel, MessageDialogButtonStyle.Ghost, isCancel: true));
            request.Buttons.Add(new MessageDialogButton(pConfirmLabel, DialogResult.OK,
                destructive ? MessageDialogButtonStyle.Danger : MessageDialogButtonStyle.Primary, isDefault: true));
            // Only OK counts as agreement, so Cancel or any other result gives false.
            return MessageDialog.ShowModal(request) == DialogResult.OK;
        }


        public SaveChangesChoice ConfirmSaveChanges(string pHeading, string pBody, string pSaveLabel = "Save", string pDiscardLabel = "Don't save", string pCancelLabel = DefaultCancelLabel)
        {
            var request = new MessageDialogRequest
            {
                Heading = pHeading,
                Body = pBody,
                Kind = MessageDialogKind.Question
            };
            request.Buttons.Add(new MessageDialogButton(pCancelLabel, DialogResult.Cancel, MessageDialogButtonStyle.Ghost, isCancel: true));
            request.Buttons.Add(new MessageDialogButton(pDiscardLabel, DialogResult.No, MessageDialogButtonStyle.Secondary));
            request.Buttons.Add(new MessageDialogButton(pSaveLabel, DialogResult.Yes, MessageDialogButtonStyle.Primary, isDefault: true));
            // Yes maps to Save and No to Discard; Cancel and any other result map to Cancel, so an
            // unexpected answer neither saves nor discards.
            switch (MessageDialog.ShowModal(request))
            {
                case DialogResult.Yes: return SaveChangesChoice.Save;
                case DialogResult.No: return SaveChangesChoice.Discard;
                default: return SaveChangesChoice.Cancel;
            }
        }

        public SeriesSplitChoice ConfirmSeriesSplit(string pHeading, string pBody, string pOneSeriesLabel = "One series", string pPerRunLabel = "One per run", string pCancelLabel = DefaultCancelLabel)
        {
            var request = new MessageDialogRequest
            {
                Heading = pHeading,
                Body = pBody,
                Kind = MessageDialogKind.Question
            };
            request.Buttons.Add(new MessageDialogButton(pCancelLabel, DialogResult.Cancel, MessageDialogButtonStyle.Ghost, isCancel: true));
            // The per-run option returns No and the one-series option returns Yes, and the switch
            // below relies on exactly this pairing.
            request.Buttons.Add(new MessageDialogButton(pPerRunLabel, DialogResult.No, MessageDialogButtonStyle.Secondary));
            request.Buttons.Add(new MessageDialogButton(pOneSeriesLabel, DialogResult.Yes, MessageDialogButtonStyle.Primary, isDefault: true));
            switch (MessageDialog.ShowModal(request))
            {
                case DialogResult.Yes: return SeriesSplitChoice.OneSeries;
                case DialogResult.No: return SeriesSplitChoice.OnePerRun;
                // Any result other than Yes or No, including Cancel, is treated as a cancel.
                default: return SeriesSplitChoice.Cancel;
            }
        }

        public UnhandledErrorChoice ShowUnhandledError(string pHeading, string pBody, string pDetails)
        {
            var request = new MessageDialogRequest
            {
                Heading = pHeading,
                Body = pBody,
                Kind = MessageDialogKind.Error,
                Details = pDetails
            };
            // This button is flagged both default and cancel, so both flags point at continuing
            // rather than closing.
            request.Buttons.Add(new MessageDialogButton("Keep working", DialogResult.Ignore,
                MessageDialogButtonStyle.Secondary, isDefault: true, isCancel: true));
            request.Buttons.Add(new MessageDialogButton("Close Clariti", DialogResult.Abort, MessageDialogButtonStyle.Danger));
            var answer = MessageDialog.ShowModal(request);
            // Only Abort, from the Danger button, gives Close; every other answer maps to
            // KeepWorking.
            return answer == DialogResult.Abort ? UnhandledErrorChoice.Close : UnhandledErrorChoice.KeepWorking;
        }

        /// <summary>
        /// Builds a lone OK button flagged as both default and cancel, shows it, and discards the
        /// result.
        /// </summary>
        private static void ShowSingleButton(string heading, string body, MessageDialogKind kind, string details = null)
        {
            var request = new MessageDialogRequest
            {
                Heading = heading,
                Body = body,
                Kind = kind,
                Details = details
            };
            request.Buttons.Add(new MessageDialogButton("OK", DialogResult.OK,
                MessageDialogButtonStyle.Primary, isDefault: true, isCancel: true));
            MessageDialog.ShowModal(request);
        }

        /// <summary>
        /// MessageBoxIcon aliases share values (Hand and Stop equal Error, Exclamation equals
        /// Warning, Asterisk equals Information), so they map the same way; None and anything else
        /// map to MessageDialogKind.None.
        /// </summary>
        private static MessageDialogKind MapKind(MessageBoxIcon icon)
        {
            switch (icon)
            {
                case MessageBoxIcon.Error: return MessageDialogKind.Error;
                case MessageBoxIcon.Warning: return MessageDialogKind.Warning;
                case MessageBoxIcon.Question: return MessageDialogKind.Question;
                case MessageBoxIcon.Information: return MessageDialogKind.Information;
                default: return MessageDialogKind.None;
            }
        }

        /// <summary>
        /// Rebuilds a MessageBoxButtons choice as labelled dialog buttons that return the same
        /// DialogResult values a message box would.
        /// </summary>
        private static void AddLegacyButtons(MessageDialogRequest request, MessageBoxButtons buttons, MessageBoxDefaultButton defaultButton)
        {
            MessageDialogButton[] set;
            switch (buttons)
            {
                case MessageBoxButtons.OKCancel:
                    set = new[] {
                        new MessageDialogButton("OK", DialogResult.OK, MessageDialogButtonStyle.Primary),
                        new MessageDialogButton(DefaultCancelLabel, DialogResult.Cancel, MessageDialogButtonStyle.Ghost, isCancel: true) };
                    break;
                case MessageBoxButtons.YesNo:
                    set = new[] {
                        new MessageDialogButton("Yes", DialogResult.Yes, MessageDialogButtonStyle.Primary),
                        new MessageDialogButton("No", DialogResult.No, MessageDialogButtonStyle.Secondary, isCancel: true) };
                    break;
                case MessageBoxButtons.YesNoCancel:
                    set = new[] {
                        new MessageDialogButton("Yes", DialogResult.Yes, MessageDialogButtonStyle.Primary),
                        new MessageDialogButton("No", DialogResult.No, MessageDialogButtonStyle.Secondary),
                        new MessageDialogButton(DefaultCancelLabel, DialogResult.Cancel, MessageDialogButtonStyle.Ghost, isCancel: true) };
                    break;
                case MessageBoxButtons.RetryCancel:
                    set = new[] {
                        new MessageDialogButton("Retry", DialogResult.Retry, MessageDialogButtonStyle.Primary),
                        new MessageDialogButton(DefaultCancelLabel, DialogResult.Cancel, MessageDialogButtonStyle.Ghost, isCancel: true) };
                    break;
                case MessageBoxButtons.AbortRetryIgnore:
                    set = new[] {
                        new MessageDialogButton("Abort", DialogResult.Abort, MessageDialogButtonStyle.Danger),
                        new MessageDialogButton("Retry", DialogResult.Retry, MessageDialogButtonStyle.Primary),
                        new MessageDialogButton("Ignore", DialogResult.Ignore, MessageDialogButtonStyle.Secondary) };
                    break;
                case MessageBoxButtons.OK:
                    set = new[] {
                        new MessageDialogButton("OK", DialogResult.OK, MessageDialogButtonStyle.Primary, isCancel: true) };
                    break;
                default:
                    // Any other MessageBoxButtons value is rejected here, before any button is
                    // added.
                    throw new ArgumentOutOfRangeException(nameof(buttons), buttons, "Unsupported MessageBoxButtons value.");
            }
            // The index counts in MessageBox order (set as written above), before the reversal
            // below.
            int defaultIndex;
            switch (defaultButton)
            {
                case MessageBoxDefaultButton.Button2: defaultIndex = 1; break;
                case MessageBoxDefaultButton.Button3: defaultIndex = 2; break;
                default: defaultIndex = 0; break;
            }
            // The index is clamped to the last button, e.g. OKCancel with Button3 gives
            // Math.Min(2, 1) = 1, so Cancel becomes the default.
            set[Math.Min(defaultIndex, set.Length - 1)].IsDefault = true;
            // The buttons are added in reverse, e.g. YesNoCancel goes in as Cancel, No, Yes,
            // matching the cancel-first, primary-last order of the newer methods.
            for (int i = set.Length - 1; i >= 0; i--)
            {
                request.Buttons.Add(set[i]);
            }
        }
    }
}
