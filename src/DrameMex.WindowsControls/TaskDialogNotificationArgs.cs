/*
 * What the dialog passes to its callback when a link is clicked.
 */
namespace DrameMex.WindowsControls
{
    public class TaskDialogNotificationArgs
    {
        public string Hyperlink { get; set; }

        public TaskDialogNotification Notification { get; set; }
    }
}
