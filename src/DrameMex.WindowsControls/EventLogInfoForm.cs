/*
 * Shows one log event in a read-only window: the constructor builds a two-column table of captions
 * and text boxes, and LoadEventLogInfo fills the boxes from the event. The text boxes are created
 * by field initializers, so they exist before the constructor adds them to rows. The caller
 * creates the form, loads an event into it and then shows it.
 */
using System.Drawing;
using System.Windows.Forms;
using DrameMex.Answer.Logging;

namespace DrameMex.WindowsControls
{
    /// <summary>
    /// Shows one logged event: its local date, level, text and error detail, read-only.
    /// </summary>
    public class EventLogInfoForm : Form
    {
        private readonly TextBox _dateTextBox = CreateTextBox(false);
        private readonly TextBox _levelTextBox = CreateTextBox(false);
        private readonly TextBox _messageTextBox = CreateTextBox(true);
        private readonly TextBox _errorDetailTextBox = CreateTextBox(true);

        public EventLogInfoForm()
        {
            var closeButton = new Button { Text = "Close", Anchor = AnchorStyles.Right, DialogResult = DialogResult.Cancel };
            // Column 0 sizes to the widest caption and column 1 takes the remaining width, so the
            // boxes stretch with the window.
            var layout = new TableLayoutPanel { ColumnCount = 2, Dock = DockStyle.Fill, Padding = new Padding(6) };
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            AddRow(layout, "Date:", _dateTextBox, new RowStyle(SizeType.AutoSize));
            AddRow(layout, "Level:", _levelTextBox, new RowStyle(SizeType.AutoSize));
            // The two percent rows split the height left after the auto-sized rows between message
            // and error detail, 40 to 60.
            AddRow(layout, "Message:", _messageTextBox, new RowStyle(SizeType.Percent, 40F));
            AddRow(layout, "Error Detail:", _errorDetailTextBox, new RowStyle(SizeType.Percent, 60F));
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            // Row 4, the fifth row, holds the close button under the text boxes. Its Cancel result
            // and the CancelButton setting let Escape close the form.
            layout.Controls.Add(closeButton, 1, 4);

            AutoScaleDimensions = new SizeF(6F, 13F);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new Size(560, 400);
            Controls.Add(layout);
            ActiveControl = closeButton;
            CancelButton = closeButton;
            MinimizeBox = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            Text = "Event Detail";
        }

        public void LoadEventLogInfo(LogEvent logEvent)
        {
            // "G" is the current culture's short date with long time.
            _dateTextBox.Text = logEvent.EventDateLocal.ToString("G");
            _levelTextBox.Text = logEvent.EventLevel.ToString();
            _messageTextBox.Text = logEvent.EventText;
            _errorDetailTextBox.Text = logEvent.StackTrace;
        }

        private static TextBox CreateTextBox(bool multiline)
        {
            return new TextBox
            {
                Dock = DockStyle.Fill,
                Multiline = multiline,
                ReadOnly = true,
                ScrollBars = multiline ? ScrollBars.Vertical : ScrollBars.None
            };
        }

        private static void AddRow(TableLayoutPanel layout, string caption, TextBox textBox, RowStyle rowStyle)
        {
            // The caption must be added before the box: the table fills its cells in order, two to
            // a row, so the caption lands in column 0 and the box in column 1.
            layout.RowStyles.Add(rowStyle);
            layout.Controls.Add(new Label { Text = caption, AutoSize = true, Anchor = AnchorStyles.Left | AnchorStyles.Top, Margin = new Padding(3, 6, 3, 0) });
            layout.Controls.Add(textBox);
        }
    }
}
