namespace DrameMex.WindowsControls
{
    public enum TaskDialogCommonButtons
    {
        /// <summary>
        /// No common button given: the dialog shows an OK button.
        /// </summary>
        None,
        YesNo,
        YesNoCancel
    }

    public enum TaskDialogDefaultButton
    {
        No
    }

    public enum TaskDialogIcon
    {
        Warning,
        WarningIcon
    }

    public enum TaskDialogNotification
    {
        Hyperlink
    }

    public enum TaskDialogResult
    {
        Cancel,
        No,
        Ok,
        Yes
    }
}
