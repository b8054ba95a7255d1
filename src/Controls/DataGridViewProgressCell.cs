/*
 * Draws a numeric grid cell value as a horizontal progress bar followed by a percentage label.
 * Paint reads the value as a double, parsing other values with the invariant culture, and clamps
 * it to 0–100. It then paints the background, track, fill, text and border in that order, so later
 * parts draw over earlier ones.
 */
using System.Drawing.Drawing2D;
using System.Globalization;

namespace YtDlpQueueDesktop.Controls;

public class DataGridViewProgressCell : DataGridViewTextBoxCell
{
    private static readonly Color TrackColor = Color.FromArgb(40, 45, 53);
    private static readonly Color FillColor = Color.FromArgb(69, 214, 192);

    public DataGridViewProgressCell()
    {
        // Declaring double as the value type lets Paint take the direct path when the grid stores
        // numbers.
        ValueType = typeof(double);
    }

    public override object Clone()
    {
        return base.Clone();
    }

    protected override void Paint(
        Graphics graphics,
        Rectangle clipBounds,
        Rectangle cellBounds,
        int rowIndex,
        DataGridViewElementStates elementState,
        object? value,
        object? formattedValue,
        string? errorText,
        DataGridViewCellStyle cellStyle,
        DataGridViewAdvancedBorderStyle advancedBorderStyle,
        DataGridViewPaintParts paintParts)
    {
        var progress = 0d;
        if (value is double doubleValue)
        {
            progress = doubleValue;
        }
        else if (value is not null)
        {
            // A failed parse leaves progress at 0, so unparsable text draws an empty bar.
            double.TryParse(value.ToString(), NumberStyles.Any, CultureInfo.InvariantCulture, out progress);
        }

        // Clamping keeps the fill inside the track, so 150 draws as a full bar labelled 100.0%.
        progress = Math.Clamp(progress, 0, 100);

        if ((paintParts & DataGridViewPaintParts.Background) == DataGridViewPaintParts.Background)
        {
            using var backColorBrush = new SolidBrush((elementState & DataGridViewElementStates.Selected) == DataGridViewElementStates.Selected
                ? cellStyle.SelectionBackColor
                : cellStyle.BackColor);
            graphics.FillRectangle(backColorBrush, cellBounds);
        }

        // The bar is 10 pixels tall, vertically centred and inset 4 pixels, and takes 62% of the
        // width left after 8 pixels of padding. A 108-pixel cell gives a 62-pixel bar.
        var barRectangle = new Rectangle(
            cellBounds.X + 4,
            cellBounds.Y + cellBounds.Height / 2 - 5,
            (int)((cellBounds.Width - 8) * 0.62),
            10);

        using var trackBrush = new SolidBrush(TrackColor);
        graphics.FillRectangle(trackBrush, barRectangle);

        if (progress > 0 && barRectangle.Width > 0)
        {
            // Truncation means 50% of a 62-pixel track fills 31 pixels, while 1% fills none.
            var fillWidth = (int)(barRectangle.Width * (progress / 100.0));
            var fillRectangle = new Rectangle(
                barRectangle.X,
                barRectangle.Y,
                fillWidth,
                barRectangle.Height);

            using var fillBrush = new SolidBrush(FillColor);
            graphics.FillRectangle(fillBrush, fillRectangle);
        }

        // The invariant culture keeps the dot as decimal separator on every system locale.
        var progressText = $"{progress.ToString("0.0", CultureInfo.InvariantCulture)}%";
        using var textBrush = new SolidBrush((elementState & DataGridViewElementStates.Selected) == DataGridViewElementStates.Selected
            ? cellStyle.SelectionForeColor
            : cellStyle.ForeColor);

        var font = cellStyle.Font ?? SystemFonts.DefaultFont;
        var textSize = graphics.MeasureString(progressText, font);
        // The label starts 8 pixels right of the bar and is centred on its measured height.
        var textPoint = new PointF(
            barRectangle.Right + 8,
            cellBounds.Y + (cellBounds.Height - textSize.Height) / 2f);

        graphics.DrawString(progressText, font, textBrush, textPoint);

        if ((paintParts & DataGridViewPaintParts.Border) == DataGridViewPaintParts.Border)
        {
            PaintBorder(graphics, clipBounds, cellBounds, cellStyle, advancedBorderStyle);
        }
    }
}
