using System;
using System.Windows.Forms;

namespace DrameMex.WindowsControls
{
    public class SingleTextBoxForm : Form
    {
        public string EditControlText { get; set; }

        public bool PreselectText { get; set; }

        public string PromptLabelText { get; set; }

        public Func<string, bool> ValidationCallback { get; set; }

        public string ValidationErrorMessage { get; set; }
    }
}
