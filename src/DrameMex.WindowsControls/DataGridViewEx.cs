using System.Windows.Forms;

namespace DrameMex.WindowsControls
{
    /// <summary>
    /// A grid that asks to open a row when the row is double-clicked or Enter is pressed on it.
    /// </summary>
    public class DataGridViewEx : DataGridView
    {
        public event DataGridViewCellEventHandler RowOpenRequest;

        protected override void OnCellDoubleClick(DataGridViewCellEventArgs e)
        {
            base.OnCellDoubleClick(e);

            // A double-click on the column headers is not a row.
            if (e.RowIndex >= 0)
            {
                RowOpenRequest?.Invoke(this, e);
            }
        }

        // Enter reaches the grid through either method, depending on whether a cell is being
        // edited; both open the current row instead of moving to the next one.
        protected override bool ProcessDialogKey(Keys keyData)
        {
            return keyData == Keys.Enter ? OpenCurrentRow() : base.ProcessDialogKey(keyData);
        }

        protected override bool ProcessDataGridViewKey(KeyEventArgs e)
        {
            return e.KeyData == Keys.Enter ? OpenCurrentRow() : base.ProcessDataGridViewKey(e);
        }

        private bool OpenCurrentRow()
        {
            if (CurrentCell != null)
            {
                RowOpenRequest?.Invoke(this, new DataGridViewCellEventArgs(CurrentCell.ColumnIndex, CurrentCell.RowIndex));
            }

            return true;
        }
    }
}
