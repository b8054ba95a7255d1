using System.Drawing.Drawing2D;

namespace YtDlpQueueDesktop.Controls;

/// <summary>
/// A progress bar rendered inside a DataGridView cell.
/// Cell value is expected to be an int (0-100) or null. Negative means "indeterminate".
/// </summary>
public class DataGridViewProgressColumn : DataGridViewColumn
{
    public DataGridViewProgressColumn() : base(new DataGridViewProgressCell())
    {
    }
}

public class DataGridViewProgressCell : DataGridViewCell
{
    protected override void OnContentClick(DataGridViewCellEventArgs e)
    {
        base.OnContentClick(e);
    }

    protected override void Paint(
        Graphics graphics,
        Rectangle clipBounds,
        Rectangle cellBounds,
        int rowIndex,
        DataGridViewElementStates cellState,
        object? value,
        object? formattedValue,
        string? errorText,
        DataGridViewCellStyle cellStyle,
        DataGridViewAdvancedBorderStyle advancedBorderStyle,
        DataGridViewPaintParts paintParts)
    {
        var bgColor = cellStyle.BackColor;
        if (cellState.HasFlag(DataGridViewElementStates.Selected))
        {
            bgColor = cellStyle.SelectionBackColor;
        }

        // Track the grid's own background so the progress cell doesn't stay dark on the
        // light theme (cellStyle.BackColor defaults to the grid's dark surface colour).
        using (var fill = new SolidBrush(cellStyle.BackColor.IsEmpty ? bgColor : cellStyle.BackColor))
        {
            graphics.FillRectangle(fill, cellBounds);
        }

        // Inset bar
        var barRect = new Rectangle(
            cellBounds.X + 6,
            cellBounds.Y + (cellBounds.Height - 16) / 2,
            Math.Max(0, cellBounds.Width - 12),
            16);

        // Track colour light by default so it's visible against a light background
        // (the previous hardcoded dark track was invisible on the new light theme).
        using (var track = new SolidBrush(Color.FromArgb(220, 220, 220)))
        {
            graphics.FillRectangle(track, barRect);
        }
        using (var border = new Pen(Color.DarkGray))
        {
            graphics.DrawRectangle(border, barRect);
        }

        // Any value that is not an int, including null, is treated as -1 and draws only the empty
        // track.
        var pct = value is int i ? i : -1;
        if (pct >= 0)
        {
            // Example: a 100-pixel bar at 45% gets a 45-pixel fill; values above 100 are clamped
            // but the label still shows the raw number.
            var fillWidth = (int)(barRect.Width * (Math.Clamp(pct, 0, 100) / 100.0));
            var fillRect = new Rectangle(barRect.X, barRect.Y, fillWidth, barRect.Height);
            using var fillBrush = new SolidBrush(Color.DodgerBlue);
            graphics.FillRectangle(fillBrush, fillRect);

            var label = $"{pct}%";
            using var textBrush = new SolidBrush(Color.Black);
            var sz = graphics.MeasureString(label, cellStyle.Font ?? SystemFonts.DefaultFont);
            graphics.DrawString(
                label,
                cellStyle.Font ?? SystemFonts.DefaultFont,
                textBrush,
                barRect.X + (barRect.Width - sz.Width) / 2f,
                barRect.Y + (barRect.Height - sz.Height) / 2f);
        }
    }
}
