using System.Windows.Forms;

namespace DrameMex.WindowsControls
{
    public class DataGridViewEx : DataGridView
    {
        public event DataGridViewCellEventHandler RowOpenRequest;
    }
}
