namespace MelreTec.Services.Dialogs
{
    // What kind of message the dialog is showing.
    public enum MessageDialogKind
    {
        /// <summary>
        /// None is value zero, so an unset kind defaults to it.
        /// </summary>
        None,
        Information,
        Question,
        Warning,
        Destructive,
        Error
    }

    // The visual weight of one of the dialog's buttons.
    public enum MessageDialogButtonStyle
    {
        Ghost,
        Secondary,
        Primary,
        Danger
    }
}
