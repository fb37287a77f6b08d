/*
 * Describes one task dialog; TaskDialog.Show reads it to build the window and keeps it for link
 * clicks.
 */
using System;

namespace DrameMex.WindowsControls
{
    public delegate bool TaskDialogCallback(IntPtr dialog, TaskDialogNotificationArgs args, object callbackData);

    public class TaskDialogOptions
    {
        public bool AllowDialogCancellation { get; set; }

        public TaskDialogCallback Callback { get; set; }

        public TaskDialogCommonButtons CommonButtons { get; set; }

        public string Content { get; set; }

        /// <summary>
        /// A null or any value but No makes Yes the default button.
        /// </summary>
        public TaskDialogDefaultButton? DefaultButton { get; set; }

        public bool EnableHyperlinks { get; set; }

        public TaskDialogIcon? MainIcon { get; set; }

        public string MainInstruction { get; set; }

        /// <summary>
        /// The width of the whole dialog in dialog units; zero or less means 200.
        /// </summary>
        public int Width { get; set; }

        public string WindowTitle { get; set; }
    }
}
