using System;
using System.Windows.Forms;

namespace DrameMex.WindowsControls
{
    public static class TimedMessageBox
    {
        public static DialogResult Show(string text, string caption, MessageBoxButtons buttons, MessageBoxIcon icon, TimeSpan timeout)
        {
            throw new NotImplementedException();
        }
    }
}
