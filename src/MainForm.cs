/*
 * Shows log events in a grid and keeps them in a capped, in-memory list. The logger calls
 * CollectEventInfo from any thread; the call is marshalled to the UI thread, the oldest entry is
 * dropped when the list is full, and the new entry is placed to match the current sort. The
 * binding source is attached to the list only while the form is visible. It is re-sorted
 * newest-first each time the form is shown. A user close hides the form and saves its bounds in a
 * static field, which are restored when a new handle is created. Menu commands hand off to
 * MadLinkUpdater.CurrentContext, owner-set callbacks, saved settings or dialogs.
 */
using DrameMex.Answer.Logging;
using DrameMex.MadLink.Client.Infrastructure;
using DrameMex.MadLink.Client.Infrastructure.Services;
using DrameMex.MadLink.Client.Infrastructure.SupportingTypes;
using DrameMex.MadLink.Core.Interfaces;
using DrameMex.Utility;
using DrameMex.Wcf.Common;
using DrameMex.WindowsControls;
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Diagnostics.Tracing;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace MadLinkDataUpdater
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Index of the Error Detail column, set by InitializeGrid and read by
        /// GridLogEvent_CellFormatting.
        /// </summary>
        private int _stackTraceColumnIndex;
        private readonly object _eventLogInfoListLock = new object();
        /// <summary>
        /// Stays filled while the form is hidden; only the binding source lets go of it.
        /// </summary>
        private readonly SortableBindingList<LogEvent> _logEventList = new SortableBindingList<LogEvent>();
        /// <summary>
        /// Static, so the bounds from the last user close carry over to later MainForm instances;
        /// while Empty, the designer's CenterScreen start position applies.
        /// </summary>
        private static System.Drawing.Rectangle _windowBounds;

        public MainForm(Logger logger)
        {
            this.InitializeComponent();
            this.Icon = MadLinkDataUpdater.Properties.Resources.Red_Chain_link;
            statusLabel1.Text = null;
            // The menu check mirrors the saved setting from startup.
            mnuOptionsWriteToEventLog.Checked = MadLinkDataUpdater.Properties.Settings.Default.IsEventLogWriteEnabled;

            this.InitializeGrid(gridLogEvent);

            // From here on, the logger hands its collected events to this form.
            logger.CollectEventInfoCallback = this.CollectEventInfo;
        }

        /// <summary>
        /// Set by the owner; the Help menu handlers invoke these and do nothing while they are
        /// null.
        /// </summary>
        public Action CheckForUpgradeCallback { get; set; }
        public Action CheckStatusCallback { get; set; }

        public void CollectEventInfo(LogEvent logEvent)
        {
            if (this.InvokeRequired)
            {
                try
                {
                    // Invoke waits for the UI thread. Any exception it throws, such as when the
                    // form has no handle or is disposed, is swallowed and the event is dropped.
                    this.Invoke(new MethodInvoker(delegate () { this.CollectEventInfo(logEvent); }));
                }
                catch { }

                return;
            }

            lock (_eventLogInfoListLock)
            {
                // Removes exactly one event, the one with the earliest EventDateUtc, before
                // adding. With a maximum of 20 and 20 stored, the count stays at 20. If the list
                // is already larger than a newly lowered maximum, it keeps its size, because each
                // add removes only one.
                if (_logEventList.Count >= MadLinkDataUpdater.Properties.Settings.Default.EventLogInfoListMaxCount)
                {
                    LogEvent defunctLogEvent = _logEventList.Aggregate((i1, i2) => i1.EventDateUtc < i2.EventDateUtc ? i1 : i2);
                    _logEventList.Remove(defunctLogEvent);
                }

                // Ascending or empty lists get the new event at the end. For any other direction
                // it goes to index 0, so the newest stays on top under the newest-first sort
                // applied when the form is shown.
                if (_logEventList.SortDirection == ListSortDirection.Ascending || _logEventList.Count == 0)
                    _logEventList.Add(logEvent);
                else
                    _logEventList.Insert(0, logEvent); // add at the top of the list
            }

            // Events whose text starts with "Imported order:" also raise a balloon tip through the
            // current context.
            if (logEvent.EventText.StartsWith("Imported order:"))
                MadLinkUpdater.CurrentContext.DisplayBalloonTipMessage(logEvent.EventText, ToolTipIcon.Info);
        }

        private void InitializeGrid(DataGridView grid)
        {
            grid.AlternatingRowsDefaultCellStyle.BackColor = System.Drawing.Color.OldLace;

            // Columns bind by property name; "G" shows the local date with long time.
            grid.CreateTextBoxColumn("EventDateLocal", "Date", 145).DefaultCellStyle.Format = "G";
            grid.CreateTextBoxColumn("EventText", "Message").AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;

            // The column object is not kept; only its index is needed to recognise its cells
            // during formatting.
            _stackTraceColumnIndex = grid.CreateTextBoxColumn("StackTrace", "Error Detail", width: 160).Index;

            grid.ScaleGridColumnsToCurrentDpi();
        }

        private void OpenLogItem()
        {
            // Does nothing when no row is current. Otherwise it shows a modal detail dialog for
            // that event and disposes the dialog afterwards.
            if (this.logEventBindingSource.Current == null)
                return;

            using (var form = new EventLogInfoForm())
            {
                form.Icon = this.Icon;
                form.LoadEventLogInfo((LogEvent)this.logEventBindingSource.Current);
                form.ShowDialog(this);
            }
        }

        private void ShowUptime()
        {
            // A null start time leaves both placeholders empty. An elapsed time of 2 days, 3
            // hours, 4 minutes and 5 seconds shows as "02.03:04:05".
            statusLabel3.Text = $"Uptime: {ProgramTestOptions.ProgramStartTime:g} ({(ProgramTestOptions.ProgramStartTime == null ? (TimeSpan?)null : DateTime.Now - ProgramTestOptions.ProgramStartTime.Value):dd\\.hh\\:mm\\:ss})";
        }

        private Task SubmitLogEvents()
        {
            // The null-coalesce stops a null task from making the awaiting menu handler throw.
            return MadLinkUpdater.CurrentContext.LogEventSubmitter.SubmitLogEventsAsync() ?? Task.CompletedTask;
        }

        private void ToggleWindow()
        {
            switch (this.WindowState)
            {
                // A visible normal window is hidden; a hidden normal or maximized window is shown
                // and activated; a minimized one is restored.
                case FormWindowState.Normal when this.Visible:
                    this.Hide();
                    break;
                case FormWindowState.Normal:
                case FormWindowState.Maximized:
                    this.Show();
                    this.Activate();
                    break;
                case FormWindowState.Minimized:
                    this.WindowState = FormWindowState.Normal;
                    break;
            }
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);

            if (!_windowBounds.IsEmpty)
            {
                // Manual start position keeps the saved bounds from being replaced by centering.
                this.StartPosition = FormStartPosition.Manual;
                this.Bounds = _windowBounds;
            }
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            this.Text = $"{this.ProductName} {this.ProductVersion}";
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // A user close, including Escape and Close(), only hides the window and keeps its
            // normal bounds, also when minimized or maximized, for reuse. Other close reasons let
            // the form close for real.
            if (e.CloseReason == CloseReason.UserClosing)
            {
                e.Cancel = true;
                _windowBounds = this.WindowState == FormWindowState.Normal ? this.Bounds : this.RestoreBounds;
                this.Hide();
            }

            base.OnFormClosing(e);
        }

        protected override void OnVisibleChanged(EventArgs e)
        {
            base.OnVisibleChanged(e);

            if (this.Visible)
            {
                ShowUptime();
                // Each show re-sorts newest-first by local date before the binding source is
                // attached.
                _logEventList.Sort(nameof(LogEvent.EventDateLocal), ListSortDirection.Descending);
                this.logEventBindingSource.DataSource = _logEventList;
            }
            else
            {
                // Detached while hidden, so events collected meanwhile reach the grid only on the
                // next show.
                this.logEventBindingSource.DataSource = null;
            }

            // The once-a-second uptime refresh runs only while the form is visible.
            this.uptimeTimer.Enabled = this.Visible;
        }

        protected override bool ProcessDialogKey(Keys keyData)
        {
            switch (keyData)
            {
                case Keys.Escape:
                    // Escape goes through Close, which the UserClosing path turns into a hide. F5
                    // is consumed with no action.
                    this.Close();
                    return true;
                case Keys.F5:
                    return true;
                default:
                    return base.ProcessDialogKey(keyData);
            }
        }

        private void GridLogEvent_CellFormatting(object sender, DataGridViewCellFormattingEventArgs e)
        {
            // Header cells (row index below zero) are skipped.
            if (e.RowIndex < 0)
                return;

            LogEvent logEvent = (LogEvent)this.logEventBindingSource[e.RowIndex];
            // Error and Critical rows are tinted MistyRose, Warning rows PaleGoldenrod, both with
            // yellow selected text. Other levels keep the grid's default and alternating colours.
            if (logEvent.EventLevel == EventLevel.Error || logEvent.EventLevel == EventLevel.Critical)
            {
                e.CellStyle.BackColor = System.Drawing.Color.MistyRose;
                e.CellStyle.SelectionForeColor = System.Drawing.Color.Yellow;
            }
            else if (logEvent.EventLevel == EventLevel.Warning)
            {
                e.CellStyle.BackColor = System.Drawing.Color.PaleGoldenrod;
                e.CellStyle.SelectionForeColor = System.Drawing.Color.Yellow;
            }

            // Blanks the Error Detail cell when the stack trace only repeats the message text.
            if (e.ColumnIndex == _stackTraceColumnIndex && logEvent.EventText == logEvent.StackTrace)
            {
                e.Value = string.Empty;
                e.FormattingApplied = true;
            }
        }

        private void GridLogEvent_RowOpenRequest(object sender, DataGridViewCellEventArgs e)
        {
            this.OpenLogItem();
        }

        private void LogEventBindingSource_ListChanged(object sender, ListChangedEventArgs e)
        {
            this.gridLogEvent.Refresh();
            // The status text reads "1 event" or, for any other count, for example "3 events".
            statusLabel1.Text = $"{this.logEventBindingSource.Count} event{(this.logEventBindingSource.Count == 1 ? null : "s")}";
        }

        private void MnuFileClose_Click(object sender, EventArgs e)
        {
            // Hides directly, without going through FormClosing, so the window bounds are not
            // saved here.
            this.Hide();
        }

        private async void MnuFileDownloadAllData_Click(object sender, EventArgs e)
        {
            // The download runs on the thread pool so the UI thread stays responsive.
            await Task.Run(() => MadLinkUpdater.CurrentContext.DownloadData());
        }

        private void MnuFileExit_Click(object sender, EventArgs e)
        {
            MadLinkUpdater.CurrentContext.ExitWithPrompt();
        }

        private async void MnuFileSubmitLog_ClickAsync(object sender, EventArgs e)
        {
            await SubmitLogEvents();
        }

        private void MnuFileViewSubmissionHistory_Click(object sender, EventArgs e)
        {
            // Keeps a single history window: an open one is restored if minimized and activated,
            // otherwise a new modeless one is shown.
            foreach (var openForm in Application.OpenForms)
            {
                if (openForm is SubmissionHistoryForm form)
                {
                    if (form.WindowState == FormWindowState.Minimized)
                        form.WindowState = FormWindowState.Normal;

                    form.Activate();
                    return;
                }
            }

            new SubmissionHistoryForm(LogWriter.Default) { Icon = this.Icon }.Show();
        }

        private void MnuHelpAbout_Click(object sender, EventArgs e)
        {
            string endpointAddress;
            // The proxy is created only to read its service address and is disposed right away.
            using (var service = new ProgramUpdateServiceProxy())
                endpointAddress = service.ServiceUri.ToString();

            var metadata = Torridex.CustomConfiguration.AssemblyMetadata.EntryAssemblyMetadata;

            var dlgOptions = new TaskDialogOptions
            {
                WindowTitle = "About",
                AllowDialogCancellation = true,
                EnableHyperlinks = true,
                MainInstruction = this.ProductName,
                Content = $"Version: {this.ProductVersion}{Environment.NewLine}System.Data.SQLite: {LocalDatabaseBuilder.GetDataLibraryVersion("System.Data.SQLite")}{Environment.NewLine}{metadata.Copyright.Replace("&", "&&")}{Environment.NewLine}MADLink Help Desk: {metadata.CompanyPhoneNumber}{Environment.NewLine}{Environment.NewLine}Running from:{Environment.NewLine}{Application.ExecutablePath}{Environment.NewLine}{Environment.NewLine}Test Service Link:{Environment.NewLine}<a href=\"{endpointAddress}\">{endpointAddress}</a>",
                Width = 220,
                Callback = delegate (IntPtr dialog, TaskDialogNotificationArgs args, object data)
                {
                    // Opens a clicked link in the default handler and disposes the returned
                    // process object. The callback returns false for every notification.
                    if (args.Notification == TaskDialogNotification.Hyperlink)
                        Process.Start(args.Hyperlink)?.Dispose();

                    return false;
                }
            };

            TaskDialog.Show(this, dlgOptions);
        }

        private void MnuHelpCheckForUpgrade_Click(object sender, EventArgs e)
        {
            this.CheckForUpgradeCallback?.Invoke();
        }

        private void MnuHelpCheckProgramStatus_Click(object sender, EventArgs e)
        {
            this.CheckStatusCallback?.Invoke();
        }

        private void MnuOptionsNumberOfEventsToDisplay_Click(object sender, EventArgs e)
        {
            using (var form = new SingleTextBoxForm())
            {
                int number = MadLinkDataUpdater.Properties.Settings.Default.EventLogInfoListMaxCount;
                form.Text = this.ProductName;
                form.PromptLabelText = "Event Count:";
                form.PreselectText = true;
                form.ValidationErrorMessage = "Number must be 20 or greater.";
                form.EditControlText = $"{number}";
                // The validator parses into the captured local, so after OK it holds the last
                // accepted value. An entry of "15" or text that is not a number is rejected.
                form.ValidationCallback = s => int.TryParse(s, out number) && number >= 20;

                if (form.ShowDialog() == DialogResult.OK)
                {
                    // The new maximum takes effect as later events arrive, one removal per event.
                    MadLinkDataUpdater.Properties.Settings.Default.EventLogInfoListMaxCount = number;
                    MadLinkDataUpdater.Properties.Settings.Default.Save();
                }
            }
        }

        private void mnuOptionsWriteToEventLog_Click(object sender, EventArgs e)
        {
            // Only turning the option on with a Yes answer enables it. Unchecking, or choosing No
            // or Cancel, falls through and turns it off.
            if (!mnuOptionsWriteToEventLog.Checked && TaskDialog.Show(this, Application.ProductName, "Change logging to Windows Event Log",
                    $"{Application.ProductName} may need to restart elevated (as Admin) to create the Logging Event Source.\r\n\r\nDo you want to continue?", TaskDialogCommonButtons.YesNoCancel,
                    TaskDialogIcon.WarningIcon) == TaskDialogResult.Yes)
            {
                MadLinkDataUpdater.Properties.Settings.Default.IsEventLogWriteEnabled = true;
                MadLinkDataUpdater.Properties.Settings.Default.Save();
                // The setting is saved before the logger is rebuilt. The check is then taken from
                // the setting, not assumed.
                Program.RecreateLogger();
                mnuOptionsWriteToEventLog.Checked = MadLinkDataUpdater.Properties.Settings.Default.IsEventLogWriteEnabled;
                return;
            }

            mnuOptionsWriteToEventLog.Checked = false;
            MadLinkDataUpdater.Properties.Settings.Default.IsEventLogWriteEnabled = false;
            MadLinkDataUpdater.Properties.Settings.Default.Save();
        }

        private void UptimeTimer_Tick(object sender, EventArgs e)
        {
            // Ticks every 1000 ms while the form is visible.
            ShowUptime();
        }
    }
}
