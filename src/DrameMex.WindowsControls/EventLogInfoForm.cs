using System;
using System.Windows.Forms;
using DrameMex.Answer.Logging;

namespace DrameMex.WindowsControls
{
    public class EventLogInfoForm : Form
    {
        public void LoadEventLogInfo(LogEvent logEvent)
        {
            throw new NotImplementedException();
        }
    }
}
