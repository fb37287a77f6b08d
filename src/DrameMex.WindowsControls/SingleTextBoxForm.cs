/*
 * Prompts for one line of text and keeps the dialog open until the text passes validation. The
 * caller sets the prompt, starting text, callback and error message, shows the form modally, and
 * then reads EditControlText when the result is OK.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace DrameMex.WindowsControls
{
    /// <summary>
    /// Asks for one line of text. OK closes the form only when the ValidationCallback accepts the
    /// text; otherwise the ValidationErrorMessage shows and the form stays open.
    /// </summary>
    public class SingleTextBoxForm : Form
    {
        private readonly Label _promptLabel = new Label { AutoSize = true, Location = new Point(12, 12) };
        private readonly TextBox _textBox = new TextBox { Location = new Point(12, 32), Width = 270 };
        private readonly Label _errorLabel = new Label { AutoSize = true, Location = new Point(12, 60), ForeColor = Color.Red, Visible = false };

        public SingleTextBoxForm()
        {
            // The OK button has no DialogResult of its own, so clicking it closes nothing until
            // OkButton_Click sets one; Cancel closes directly.
            var okButton = new Button { Text = "OK", Location = new Point(126, 88) };
            var cancelButton = new Button { Text = "Cancel", Location = new Point(207, 88), DialogResult = DialogResult.Cancel };
            okButton.Click += OkButton_Click;

            AutoScaleDimensions = new SizeF(6F, 13F);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new Size(294, 123);
            Controls.AddRange(new Control[] { _promptLabel, _textBox, _errorLabel, okButton, cancelButton });
            // Enter clicks OK, which runs validation, and Escape clicks Cancel.
            AcceptButton = okButton;
            CancelButton = cancelButton;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
        }

        public string EditControlText
        {
            get => _textBox.Text;
            set => _textBox.Text = value;
        }

        public bool PreselectText { get; set; }

        public string PromptLabelText
        {
            get => _promptLabel.Text;
            set => _promptLabel.Text = value;
        }

        public Func<string, bool> ValidationCallback { get; set; }

        public string ValidationErrorMessage { get; set; }

        /// <summary>
        /// Focus moves to the box once the form shows; the text is then either all selected or left
        /// with the caret after its last character.
        /// </summary>
        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            _textBox.Focus();
            if (PreselectText)
            {
                _textBox.SelectAll();
            }
            else
            {
                _textBox.Select(_textBox.TextLength, 0);
            }
        }

        private void OkButton_Click(object sender, EventArgs e)
        {
            // With no callback every text is accepted, including an empty one.
            if (ValidationCallback == null || ValidationCallback(_textBox.Text))
            {
                DialogResult = DialogResult.OK;
                return;
            }

            // On rejection the error label appears and the text is selected, so the user can type
            // over it.
            _errorLabel.Text = ValidationErrorMessage;
            _errorLabel.Visible = true;
            _textBox.Focus();
            _textBox.SelectAll();
        }
    }
}
