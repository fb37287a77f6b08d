namespace DrameMex.WindowsControls
{
    public enum TaskDialogCommonButtons
    {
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
        Yes
    }
}
