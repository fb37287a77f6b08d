/*
 * Shows a read-only grid of past submission records from the log database at the log writer's file
 * path, newest first. The constructor adds the columns before any data arrives. Data loads when
 * the form is first shown and again on F5. Each load runs the query on a thread-pool task, wraps
 * the rows in a sortable binding list and binds them, showing any error in a message box. Escape
 * closes the form.
 */
using System;
using System.Data;
using System.Data.Entity;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using DrameMex.Answer.Logging;
using DrameMex.Answer.Logging.Client.Data;
using DrameMex.Utility;
using DrameMex.WindowsControls;

namespace MadLinkDataUpdater
{
    public partial class SubmissionHistoryForm : Form
    {
        private readonly ILogWriter _logWriter;

        public SubmissionHistoryForm(ILogWriter logWriter)
        {
            InitializeComponent();
            // In design mode this returns right after the controls are built, so _logWriter stays
            // null and no columns are added.
            if (DesignMode)
            {
                return;
            }

            _logWriter = logWriter;
            gridSubmissionHistory.Font = SystemFonts.MessageBoxFont;
            InitializeGrid(gridSubmissionHistory);
        }

        private Task<System.Collections.Generic.List<DrameMex.Answer.Logging.Client.Submission.SubmissionHistory>> GetSubmissionHistoryListAsync()
        {
            // A new context is opened and disposed on each call, so every reload rereads the
            // database file.
            return Task.Run(() =>
            {
                using (var loggingContext =
                       new LoggingContext(
                           ConnectionStringCreator.CreateConnectionStringFromDatabasePath(_logWriter.LogFilePath)))
                {
                    // ToList runs the query inside the using block, before the context is
                    // disposed.
                    return loggingContext.SubmissionHistory.OrderByDescending(h => h.SubmissionDateUtc).ToList();
                }
            });
        }

        private void InitializeGrid(DataGridView grid)
        {
            grid.AlternatingRowsDefaultCellStyle.BackColor = System.Drawing.Color.OldLace;
            var submittedOnColumn = grid.CreateTextBoxColumn("SubmissionDateLocal",
                "Submitted On",
                width: 145,
                alignment: DataGridViewContentAlignment.TopCenter);
            submittedOnColumn.ValueType = typeof(DateTime);
            // "G" gives the short date plus long time in the current culture.
            submittedOnColumn.DefaultCellStyle.Format = "G";
            var earliestEventColumn = grid.CreateTextBoxColumn("EarliestSubmittedEventDateLocal",
                "Earliest Event",
                width: 145,
                alignment: DataGridViewContentAlignment.TopCenter);
            earliestEventColumn.ValueType = typeof(DateTime);
            earliestEventColumn.DefaultCellStyle.Format = "G";
            var latestEventColumn = grid.CreateTextBoxColumn("LatestSubmittedEventDateLocal",
                "Latest Event",
                width: 145,
                alignment: DataGridViewContentAlignment.TopCenter);
            latestEventColumn.ValueType = typeof(DateTime);
            latestEventColumn.DefaultCellStyle.Format = "G";
            grid.CreateTextBoxColumn("SubmittedEventCount",
                    "Total",
                    width: 50,
                    alignment: DataGridViewContentAlignment.TopCenter)
                .DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;

            grid.ScaleGridColumnsToCurrentDpi();
        }

        private async Task LoadSubmissionHistoryAsync()
        {
            try
            {
                gridSubmissionHistory.Cursor = Cursors.WaitCursor;

                // Assigning a new list replaces the earlier rows rather than adding to them. The
                // await resumes on the UI thread, so the binding happens there.
                submissionHistoryBindingSource.DataSource = new SortableBindingList<DrameMex.Answer.Logging.Client.Submission.SubmissionHistory>(
                        await GetSubmissionHistoryListAsync());
            }
            catch (Exception exception)
            {
                MessageBox.Show(exception.Message, ProductName, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                // This runs on success and on error, so the wait cursor never stays set.
                gridSubmissionHistory.Cursor = Cursors.Default;
            }
        }

        protected override async void OnShown(EventArgs e)
        {
            base.OnShown(e);

            // Loading here rather than in the constructor lets the window appear before the query
            // finishes.
            await LoadSubmissionHistoryAsync();
        }

        protected override bool ProcessDialogKey(Keys keyData)
        {
            if (keyData == Keys.Escape)
            {
                // Returning true marks Escape as handled.
                Close();
                return true;
            }

            if (keyData == Keys.F5)
            {
                // This call is not awaited and continues in the background. Errors are caught
                // inside it, and F5 still falls through to the base handling below.
                LoadSubmissionHistoryAsync();
            }

            return base.ProcessDialogKey(keyData);
        }
    }
}
