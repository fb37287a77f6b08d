namespace MadLinkDataUpdater
{
    partial class SubmissionHistoryForm
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        private System.Windows.Forms.DataGridView gridSubmissionHistory;
        private System.Windows.Forms.BindingSource submissionHistoryBindingSource;
        private System.Windows.Forms.TableLayoutPanel pnlMain;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            gridSubmissionHistory = new System.Windows.Forms.DataGridView();
            submissionHistoryBindingSource = new System.Windows.Forms.BindingSource(components);
            pnlMain = new System.Windows.Forms.TableLayoutPanel();
            ((System.ComponentModel.ISupportInitialize)gridSubmissionHistory).BeginInit();
            ((System.ComponentModel.ISupportInitialize)submissionHistoryBindingSource).BeginInit();
            pnlMain.SuspendLayout();
            SuspendLayout();
            // 
            // gridSubmissionHistory
            // 
            gridSubmissionHistory.AllowUserToAddRows = false;
            gridSubmissionHistory.AllowUserToDeleteRows = false;
            gridSubmissionHistory.AutoGenerateColumns = false;
            gridSubmissionHistory.ColumnHeadersHeightSizeMode = System.Windows.Forms.DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            gridSubmissionHistory.DataSource = submissionHistoryBindingSource;
            gridSubmissionHistory.Dock = System.Windows.Forms.DockStyle.Fill;
            gridSubmissionHistory.Location = new System.Drawing.Point(13, 13);
            gridSubmissionHistory.Name = "gridSubmissionHistory";
            gridSubmissionHistory.ReadOnly = true;
            gridSubmissionHistory.RowHeadersVisible = false;
            gridSubmissionHistory.SelectionMode = System.Windows.Forms.DataGridViewSelectionMode.FullRowSelect;
            gridSubmissionHistory.Size = new System.Drawing.Size(488, 335);
            gridSubmissionHistory.StandardTab = true;
            gridSubmissionHistory.TabIndex = 0;
            // 
            // pnlMain
            // 
            pnlMain.ColumnCount = 3;
            pnlMain.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Absolute, 10F));
            pnlMain.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
            pnlMain.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Absolute, 10F));
            pnlMain.Controls.Add(gridSubmissionHistory, 1, 1);
            pnlMain.Dock = System.Windows.Forms.DockStyle.Fill;
            pnlMain.Location = new System.Drawing.Point(0, 0);
            pnlMain.Name = "pnlMain";
            pnlMain.RowCount = 3;
            pnlMain.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 10F));
            pnlMain.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 100F));
            pnlMain.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 10F));
            pnlMain.Size = new System.Drawing.Size(514, 361);
            pnlMain.TabIndex = 0;
            // 
            // SubmissionHistoryForm
            // 
            AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            ClientSize = new System.Drawing.Size(514, 361);
            Controls.Add(pnlMain);
            MaximizeBox = false;
            Name = "SubmissionHistoryForm";
            StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            Text = "Submission History";
            ((System.ComponentModel.ISupportInitialize)gridSubmissionHistory).EndInit();
            ((System.ComponentModel.ISupportInitialize)submissionHistoryBindingSource).EndInit();
            pnlMain.ResumeLayout(false);
            ResumeLayout(false);
        }

        #endregion
    }
}
