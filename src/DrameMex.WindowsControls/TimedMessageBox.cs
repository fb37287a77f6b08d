/*
 * Shows a topmost message window whose Show call returns the clicked button's result, or Cancel
 * once the timeout passes. Show builds the form with its icon, wrapped label and buttons. It then
 * starts a Windows Forms timer that closes the form and runs the form modally. The form and the
 * timer are both disposed when Show returns.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace DrameMex.WindowsControls
{
    /// <summary>
    /// A message box that closes itself when its time runs out, so an unattended machine is not
    /// left waiting on it.
    /// </summary>
    public static class TimedMessageBox
    {
        /// <summary>
        /// Shows the message modally and returns the button clicked, or Cancel when the time ran
        /// out.
        /// </summary>
        public static DialogResult Show(string text, string caption, MessageBoxButtons buttons, MessageBoxIcon icon, TimeSpan timeout)
        {
            using var form = new Form
            {
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                FormBorderStyle = FormBorderStyle.FixedDialog,
                MaximizeBox = false,
                MinimizeBox = false,
                Padding = new Padding(12),
                ShowInTaskbar = false,
                StartPosition = FormStartPosition.CenterScreen,
                Text = caption,
                TopMost = true
            };
            var layout = new TableLayoutPanel { AutoSize = true, ColumnCount = 2, Dock = DockStyle.Fill };
            // Question, Error, Warning and Information get a system icon; any other value shows
            // none and leaves column 0 empty.
            var systemIcon = GetSystemIcon(icon);
            if (systemIcon != null)
            {
                layout.Controls.Add(new PictureBox { Image = systemIcon.ToBitmap(), SizeMode = PictureBoxSizeMode.AutoSize }, 0, 0);
            }

            // The label wraps at 400 px and grows downward.
            layout.Controls.Add(new Label { AutoSize = true, MaximumSize = new Size(400, 0), Margin = new Padding(12, 0, 0, 12), Text = text }, 1, 0);
            var buttonPanel = new FlowLayoutPanel { Anchor = AnchorStyles.Right, AutoSize = true };
            foreach (var result in GetButtonResults(buttons))
            {
                // Each button's caption is its result's name, such as OK or Yes.
                var button = new Button { DialogResult = result, Text = result.ToString() };
                buttonPanel.Controls.Add(button);
                // The first button becomes the Enter button, and because the loop reassigns
                // CancelButton, the last one answers Escape; for YesNo, Enter answers Yes and
                // Escape answers No.
                form.AcceptButton ??= button;
                form.CancelButton = button;
            }

            layout.Controls.Add(buttonPanel, 0, 1);
            layout.SetColumnSpan(buttonPanel, 2);
            form.Controls.Add(layout);

            // The interval is at least 1 ms, so a zero or negative timeout closes the form at the
            // first tick.
            using var timer = new Timer { Interval = (int)Math.Max(1, timeout.TotalMilliseconds) };
            // A close with no button clicked leaves the modal result as Cancel, and ShowDialog
            // returns that.
            timer.Tick += (o, e) => form.Close();
            timer.Start();
            // The timer ticks on this thread, inside the modal message loop.
            return form.ShowDialog();
        }

        private static DialogResult[] GetButtonResults(MessageBoxButtons buttons)
        {
            // The default case covers OK and any unlisted value, giving a lone OK button.
            switch (buttons)
            {
                case MessageBoxButtons.OKCancel:
                    return new[] { DialogResult.OK, DialogResult.Cancel };
                case MessageBoxButtons.AbortRetryIgnore:
                    return new[] { DialogResult.Abort, DialogResult.Retry, DialogResult.Ignore };
                case MessageBoxButtons.YesNoCancel:
                    return new[] { DialogResult.Yes, DialogResult.No, DialogResult.Cancel };
                case MessageBoxButtons.YesNo:
                    return new[] { DialogResult.Yes, DialogResult.No };
                case MessageBoxButtons.RetryCancel:
                    return new[] { DialogResult.Retry, DialogResult.Cancel };
                default:
                    return new[] { DialogResult.OK };
            }
        }

        private static Icon GetSystemIcon(MessageBoxIcon icon)
        {
            switch (icon)
            {
                case MessageBoxIcon.Error:
                    return SystemIcons.Error;
                case MessageBoxIcon.Question:
                    return SystemIcons.Question;
                case MessageBoxIcon.Warning:
                    return SystemIcons.Warning;
                case MessageBoxIcon.Information:
                    return SystemIcons.Information;
                default:
                    return null;
            }
        }
    }
}
