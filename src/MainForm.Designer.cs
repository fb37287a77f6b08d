namespace MadLinkDataUpdater
{
    partial class MainForm
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.uptimeTimer = new System.Windows.Forms.Timer(this.components);
            this.toolTip = new System.Windows.Forms.ToolTip(this.components);
            this.menuStrip1 = new System.Windows.Forms.MenuStrip();
            this.mnuFile = new System.Windows.Forms.ToolStripMenuItem();
            this.mnuFileDownloadAllData = new System.Windows.Forms.ToolStripMenuItem();
            this.mnuFileSubmitLog = new System.Windows.Forms.ToolStripMenuItem();
            this.mnuFileViewSubmissionHistory = new System.Windows.Forms.ToolStripMenuItem();
            this.mnuFileClose = new System.Windows.Forms.ToolStripMenuItem();
            this.mnuFileExitSeparator = new System.Windows.Forms.ToolStripSeparator();
            this.mnuFileExit = new System.Windows.Forms.ToolStripMenuItem();
            this.mnuOptions = new System.Windows.Forms.ToolStripMenuItem();
            this.mnuOptionsNumberOfEventsToDisplay = new System.Windows.Forms.ToolStripMenuItem();
            this.mnuOptionsWriteToEventLog = new System.Windows.Forms.ToolStripMenuItem();
            this.mnuHelp = new System.Windows.Forms.ToolStripMenuItem();
            this.mnuHelpAbout = new System.Windows.Forms.ToolStripMenuItem();
            this.mnuHelpCheckProgramStatus = new System.Windows.Forms.ToolStripMenuItem();
            this.mnuHelpCheckForUpgrade = new System.Windows.Forms.ToolStripMenuItem();
            this.statusStrip1 = new System.Windows.Forms.StatusStrip();
            this.statusLabel1 = new System.Windows.Forms.ToolStripStatusLabel();
            this.statusLabel2 = new System.Windows.Forms.ToolStripStatusLabel();
            this.statusLabel3 = new System.Windows.Forms.ToolStripStatusLabel();
            this.logEventBindingSource = new System.Windows.Forms.BindingSource(this.components);
            this.gridLogEvent = new DrameMex.WindowsControls.DataGridViewEx();
            this.menuStrip1.SuspendLayout();
            this.statusStrip1.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.logEventBindingSource)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.gridLogEvent)).BeginInit();
            this.SuspendLayout();
            // 
            // uptimeTimer
            // 
            this.uptimeTimer.Interval = 1000;
            this.uptimeTimer.Tick += new System.EventHandler(this.UptimeTimer_Tick);
            // 
            // menuStrip1
            // 
            this.menuStrip1.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.mnuFile,
            this.mnuOptions,
            this.mnuHelp});
            this.menuStrip1.Location = new System.Drawing.Point(0, 0);
            this.menuStrip1.Name = "menuStrip1";
            this.menuStrip1.Size = new System.Drawing.Size(624, 24);
            this.menuStrip1.TabIndex = 0;
            this.menuStrip1.Text = "menuStrip1";
            // 
            // mnuFile
            // 
            this.mnuFile.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.mnuFileDownloadAllData,
            this.mnuFileSubmitLog,
            this.mnuFileViewSubmissionHistory,
            this.mnuFileClose,
            this.mnuFileExitSeparator,
            this.mnuFileExit});
            this.mnuFile.Name = "mnuFile";
            this.mnuFile.Size = new System.Drawing.Size(37, 20);
            this.mnuFile.Text = "&File";
            // 
            // mnuFileDownloadAllData
            // 
            this.mnuFileDownloadAllData.Name = "mnuFileDownloadAllData";
            this.mnuFileDownloadAllData.Size = new System.Drawing.Size(204, 22);
            this.mnuFileDownloadAllData.Text = "&Download All Data";
            this.mnuFileDownloadAllData.Click += new System.EventHandler(this.MnuFileDownloadAllData_Click);
            // 
            // mnuFileSubmitLog
            // 
            this.mnuFileSubmitLog.Name = "mnuFileSubmitLog";
            this.mnuFileSubmitLog.Size = new System.Drawing.Size(204, 22);
            this.mnuFileSubmitLog.Text = "Submit &Log";
            this.mnuFileSubmitLog.Click += new System.EventHandler(this.MnuFileSubmitLog_ClickAsync);
            // 
            // mnuFileViewSubmissionHistory
            // 
            this.mnuFileViewSubmissionHistory.Name = "mnuFileViewSubmissionHistory";
            this.mnuFileViewSubmissionHistory.Size = new System.Drawing.Size(204, 22);
            this.mnuFileViewSubmissionHistory.Text = "View Submission &History";
            this.mnuFileViewSubmissionHistory.Click += new System.EventHandler(this.MnuFileViewSubmissionHistory_Click);
            // 
            // mnuFileClose
            // 
            this.mnuFileClose.Name = "mnuFileClose";
            this.mnuFileClose.Size = new System.Drawing.Size(204, 22);
            this.mnuFileClose.Text = "&Close";
            this.mnuFileClose.Click += new System.EventHandler(this.MnuFileClose_Click);
            // 
            // mnuFileExitSeparator
            // 
            this.mnuFileExitSeparator.Name = "mnuFileExitSeparator";
            this.mnuFileExitSeparator.Size = new System.Drawing.Size(201, 6);
            // 
            // mnuFileExit
            // 
            this.mnuFileExit.Name = "mnuFileExit";
            this.mnuFileExit.Size = new System.Drawing.Size(204, 22);
            this.mnuFileExit.Text = "E&xit";
            this.mnuFileExit.Click += new System.EventHandler(this.MnuFileExit_Click);
            // 
            // mnuOptions
            // 
            this.mnuOptions.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.mnuOptionsNumberOfEventsToDisplay,
            this.mnuOptionsWriteToEventLog});
            this.mnuOptions.Name = "mnuOptions";
            this.mnuOptions.Size = new System.Drawing.Size(61, 20);
            this.mnuOptions.Text = "&Options";
            // 
            // mnuOptionsNumberOfEventsToDisplay
            // 
            this.mnuOptionsNumberOfEventsToDisplay.Name = "mnuOptionsNumberOfEventsToDisplay";
            this.mnuOptionsNumberOfEventsToDisplay.Size = new System.Drawing.Size(233, 22);
            this.mnuOptionsNumberOfEventsToDisplay.Text = "&Number of Events to Display...";
            this.mnuOptionsNumberOfEventsToDisplay.Click += new System.EventHandler(this.MnuOptionsNumberOfEventsToDisplay_Click);
            // 
            // mnuOptionsWriteToEventLog
            // 
            this.mnuOptionsWriteToEventLog.Name = "mnuOptionsWriteToEventLog";
            this.mnuOptionsWriteToEventLog.Size = new System.Drawing.Size(233, 22);
            this.mnuOptionsWriteToEventLog.Text = "&Write to Event Log";
            this.mnuOptionsWriteToEventLog.Click += new System.EventHandler(this.mnuOptionsWriteToEventLog_Click);
            // 
            // mnuHelp
            // 
            this.mnuHelp.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.mnuHelpAbout,
            this.mnuHelpCheckProgramStatus,
            this.mnuHelpCheckForUpgrade});
            this.mnuHelp.Name = "mnuHelp";
            this.mnuHelp.Size = new System.Drawing.Size(44, 20);
            this.mnuHelp.Text = "&Help";
            // 
            // mnuHelpAbout
            // 
            this.mnuHelpAbout.Name = "mnuHelpAbout";
            this.mnuHelpAbout.Size = new System.Drawing.Size(191, 22);
            this.mnuHelpAbout.Text = "&About";
            this.mnuHelpAbout.Click += new System.EventHandler(this.MnuHelpAbout_Click);
            // 
            // mnuHelpCheckProgramStatus
            // 
            this.mnuHelpCheckProgramStatus.Name = "mnuHelpCheckProgramStatus";
            this.mnuHelpCheckProgramStatus.Size = new System.Drawing.Size(191, 22);
            this.mnuHelpCheckProgramStatus.Text = "Check Program &Status";
            this.mnuHelpCheckProgramStatus.Click += new System.EventHandler(this.MnuHelpCheckProgramStatus_Click);
            // 
            // mnuHelpCheckForUpgrade
            // 
            this.mnuHelpCheckForUpgrade.Name = "mnuHelpCheckForUpgrade";
            this.mnuHelpCheckForUpgrade.Size = new System.Drawing.Size(191, 22);
            this.mnuHelpCheckForUpgrade.Text = "Check for &Upgrade";
            this.mnuHelpCheckForUpgrade.Click += new System.EventHandler(this.MnuHelpCheckForUpgrade_Click);
            // 
            // statusStrip1
            // 
            this.statusStrip1.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.statusLabel1,
            this.statusLabel2,
            this.statusLabel3});
            this.statusStrip1.Location = new System.Drawing.Point(0, 419);
            this.statusStrip1.Name = "statusStrip1";
            this.statusStrip1.Size = new System.Drawing.Size(624, 22);
            this.statusStrip1.TabIndex = 2;
            this.statusStrip1.Text = "statusStrip1";
            // 
            // statusLabel1
            // 
            this.statusLabel1.BorderSides = System.Windows.Forms.ToolStripStatusLabelBorderSides.Right;
            this.statusLabel1.Name = "statusLabel1";
            this.statusLabel1.Size = new System.Drawing.Size(4, 17);
            // 
            // statusLabel2
            // 
            this.statusLabel2.BorderSides = System.Windows.Forms.ToolStripStatusLabelBorderSides.Right;
            this.statusLabel2.Name = "statusLabel2";
            this.statusLabel2.Size = new System.Drawing.Size(605, 17);
            this.statusLabel2.Spring = true;
            // 
            // statusLabel3
            // 
            this.statusLabel3.Name = "statusLabel3";
            this.statusLabel3.Size = new System.Drawing.Size(0, 17);
            // 
            // logEventBindingSource
            // 
            this.logEventBindingSource.ListChanged += new System.ComponentModel.ListChangedEventHandler(this.LogEventBindingSource_ListChanged);
            // 
            // gridLogEvent
            // 
            this.gridLogEvent.AllowUserToAddRows = false;
            this.gridLogEvent.AllowUserToDeleteRows = false;
            this.gridLogEvent.AutoGenerateColumns = false;
            this.gridLogEvent.ColumnHeadersHeightSizeMode = System.Windows.Forms.DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            this.gridLogEvent.DataSource = this.logEventBindingSource;
            this.gridLogEvent.Dock = System.Windows.Forms.DockStyle.Fill;
            this.gridLogEvent.Location = new System.Drawing.Point(0, 24);
            this.gridLogEvent.MultiSelect = false;
            this.gridLogEvent.Name = "gridLogEvent";
            this.gridLogEvent.ReadOnly = true;
            this.gridLogEvent.RowHeadersVisible = false;
            this.gridLogEvent.SelectionMode = System.Windows.Forms.DataGridViewSelectionMode.FullRowSelect;
            this.gridLogEvent.Size = new System.Drawing.Size(624, 395);
            this.gridLogEvent.StandardTab = true;
            this.gridLogEvent.TabIndex = 1;
            this.gridLogEvent.RowOpenRequest += new System.Windows.Forms.DataGridViewCellEventHandler(this.GridLogEvent_RowOpenRequest);
            this.gridLogEvent.CellFormatting += new System.Windows.Forms.DataGridViewCellFormattingEventHandler(this.GridLogEvent_CellFormatting);
            // 
            // MainForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(624, 441);
            this.Controls.Add(this.gridLogEvent);
            this.Controls.Add(this.statusStrip1);
            this.Controls.Add(this.menuStrip1);
            this.MaximizeBox = false;
            this.Name = "MainForm";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.menuStrip1.ResumeLayout(false);
            this.menuStrip1.PerformLayout();
            this.statusStrip1.ResumeLayout(false);
            this.statusStrip1.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.logEventBindingSource)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.gridLogEvent)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion
        private System.Windows.Forms.Timer uptimeTimer;
        private System.Windows.Forms.ToolTip toolTip;
        private System.Windows.Forms.MenuStrip menuStrip1;
        private System.Windows.Forms.ToolStripMenuItem mnuFile;
        private System.Windows.Forms.ToolStripMenuItem mnuFileDownloadAllData;
        private System.Windows.Forms.ToolStripMenuItem mnuFileSubmitLog;
        private System.Windows.Forms.ToolStripMenuItem mnuFileClose;
        private System.Windows.Forms.ToolStripSeparator mnuFileExitSeparator;
        private System.Windows.Forms.ToolStripMenuItem mnuFileExit;
        private System.Windows.Forms.StatusStrip statusStrip1;
        private System.Windows.Forms.ToolStripStatusLabel statusLabel1;
        private System.Windows.Forms.ToolStripStatusLabel statusLabel2;
        private System.Windows.Forms.ToolStripStatusLabel statusLabel3;
        private System.Windows.Forms.ToolStripMenuItem mnuOptions;
        private System.Windows.Forms.ToolStripMenuItem mnuOptionsWriteToEventLog;
        private System.Windows.Forms.ToolStripMenuItem mnuFileViewSubmissionHistory;
        private System.Windows.Forms.ToolStripMenuItem mnuHelp;
        private System.Windows.Forms.ToolStripMenuItem mnuHelpAbout;
        private System.Windows.Forms.BindingSource logEventBindingSource;
        private System.Windows.Forms.ToolStripMenuItem mnuHelpCheckProgramStatus;
        private System.Windows.Forms.ToolStripMenuItem mnuHelpCheckForUpgrade;
        private DrameMex.WindowsControls.DataGridViewEx gridLogEvent;
        private System.Windows.Forms.ToolStripMenuItem mnuOptionsNumberOfEventsToDisplay;

    }
}
