using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace DrameMex.WindowsControls
{
    public static class DataGridViewExtensions
    {
        private const float DesignDpi = 96F;

        /// <summary>
        /// Adds a text column bound to the property, with the header, width and alignment.
        /// </summary>
        public static DataGridViewColumn CreateTextBoxColumn(this DataGridView grid, string dataPropertyName, string headerText,
            int width = 100, DataGridViewContentAlignment alignment = DataGridViewContentAlignment.NotSet)
        {
            var column = new DataGridViewTextBoxColumn
            {
                DataPropertyName = dataPropertyName,
                HeaderText = headerText,
                Name = dataPropertyName,
                Width = width
            };
            column.DefaultCellStyle.Alignment = alignment;
            column.HeaderCell.Style.Alignment = alignment;
            grid.Columns.Add(column);

            // Mono's grid matches DataPropertyName to a property only when the grid itself is
            // bound, not when its BindingSource gets a list later: the grid is bound again once
            // the list has the property.
            if (grid.DataSource is BindingSource bindingSource)
            {
                bindingSource.ListChanged += (sender, e) =>
                {
                    if (e.ListChangedType == ListChangedType.Reset && !column.IsDataBound &&
                        bindingSource.GetItemProperties(null).Find(dataPropertyName, false) != null)
                    {
                        grid.DataSource = null;
                        grid.DataSource = bindingSource;
                    }
                };
            }

            return column;
        }

        /// <summary>
        /// Scales the column widths, set for 96 dpi, to the grid's dpi.
        /// </summary>
        public static void ScaleGridColumnsToCurrentDpi(this DataGridView grid)
        {
            float dpi;
            using (Graphics graphics = grid.CreateGraphics())
            {
                dpi = graphics.DpiX;
            }

            if (dpi == DesignDpi)
            {
                return;
            }

            foreach (DataGridViewColumn column in grid.Columns)
            {
                column.Width = (int)(column.Width * dpi / DesignDpi);
            }
        }
    }
}
