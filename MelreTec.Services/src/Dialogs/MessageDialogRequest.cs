using System.Collections.Generic;
using System.Windows.Forms;

namespace MelreTec.Services.Dialogs
{
    /// <summary>
    /// What one MessageDialog shows: its heading, body, optional details and buttons, in the
    /// order they are added.
    /// </summary>
    public class MessageDialogRequest
    {
        public string Heading { get; set; }
        public string Body { get; set; }
        public string Details { get; set; }
        public MessageDialogKind Kind { get; set; }
        public List<MessageDialogButton> Buttons { get; } = new List<MessageDialogButton>();
    }

    /// <summary>
    /// One button of a MessageDialog and the result it gives when pressed.
    /// </summary>
    public class MessageDialogButton
    {
        public MessageDialogButton(string label, DialogResult result, MessageDialogButtonStyle style, bool isDefault = false, bool isCancel = false)
        {
            Label = label;
            Result = result;
            Style = style;
            IsDefault = isDefault;
            IsCancel = isCancel;
        }

        public string Label { get; }
        public DialogResult Result { get; }
        public MessageDialogButtonStyle Style { get; }
        public bool IsDefault { get; set; }
        public bool IsCancel { get; set; }
    }
}
