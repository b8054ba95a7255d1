using System.Drawing.Drawing2D;

namespace YtDlpQueueDesktop.Controls;

/// <summary>
/// A progress bar rendered inside a DataGridView cell.
/// Cell value is expected to be an int (0-100) or null.
/// </summary>
public class DataGridViewProgressColumn : DataGridViewColumn
{
    public DataGridViewProgressColumn() : base(new DataGridViewProgressCell())
    {
    }

    public override DataGridViewCell? CellTemplate
    {
        get => base.CellTemplate;
        set
        {
            if (value is not null && value is not DataGridViewProgressCell)
            {
                // Rejects any other cell type, because every cell in this column must paint as a
                // progress bar; null is still accepted.
                throw new InvalidCastException("CellTemplate moet van het type DataGridViewProgressCell zijn.");
            }

            base.CellTemplate = value;
        }
    }
}
