/*
 * Shows every entry of Changelog.Entries in a fixed-size, scrollable dialog. The constructor
 * builds a scroll panel that holds one top-docked, auto-sizing FlowLayoutPanel. It adds one block
 * per release from BuildEntryPanel in list order, then docks a close button and a thin divider at
 * the bottom. The form keeps no state beyond its controls; all content comes from the static
 * changelog list.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace YtDlpQueueDesktop
{
    public class ChangelogForm : Form
    {
        public ChangelogForm()
        {
            Text = "Changelog — yt-dlp Queue";
            ClientSize = new Size(560, 520);
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowIcon = false;
            AutoScaleMode = AutoScaleMode.Font;
            BackColor = SystemColors.Window;

            // Scrollable content panel
            var scrollPanel = new Panel
            {
                Dock = DockStyle.Fill,
                AutoScroll = true,
                Padding = new Padding(16, 12, 16, 12),
                BackColor = SystemColors.Window
            };

            // Docked to the top with AutoSize, this panel grows to the combined height of all
            // entry blocks. Once that exceeds the visible area, the outer panel's AutoScroll shows
            // a vertical scrollbar.
            var content = new FlowLayoutPanel
            {
                FlowDirection = FlowDirection.TopDown,
                WrapContents = false,
                AutoSize = true,
                Dock = DockStyle.Top
            };

            // Entries are added in list order, so the first element of Changelog.Entries ends up
            // at the top of the window.
            foreach (var entry in Changelog.Entries)
            {
                content.Controls.Add(BuildEntryPanel(entry));
            }

            scrollPanel.Controls.Add(content);

            // Close button at bottom
            var closeBtn = new Button
            {
                Text = "Sluiten",
                Dock = DockStyle.Bottom,
                Height = 36
            };
            // This button closes through an explicit Click handler, so it works whether the form
            // is shown modally or not.
            closeBtn.Click += (_, _) => Close();

            // Divider above button
            var divider = new Panel
            {
                Height = 1,
                Dock = DockStyle.Bottom,
                BackColor = SystemColors.ControlDark
            };

            // WinForms lays out docked controls starting from the last one added. So closeBtn
            // takes the bottom 36 pixels first, the divider takes the next pixel above it, and
            // scrollPanel, added first, fills whatever remains. Adding the Fill panel last would
            // let it cover the bottom-docked controls.
            Controls.Add(scrollPanel);
            Controls.Add(divider);
            Controls.Add(closeBtn);
        }

        /// <summary>
        /// Builds the block for one release: a header with version and date, a separator, then per
        /// section a bold title and one bullet line per item.
        /// </summary>
        private static Panel BuildEntryPanel(ChangelogEntry entry)
        {
            // Each release becomes its own auto-sizing column. Its 16-pixel bottom margin
            // separates consecutive releases in the outer list.
            var wrapper = new FlowLayoutPanel
            {
                FlowDirection = FlowDirection.TopDown,
                WrapContents = false,
                AutoSize = true,
                Margin = new Padding(0, 0, 0, 16)
            };

            // Version + date header row
            var row = new Panel
            {
                Height = 28,
                Width = 520,
                Margin = new Padding(0, 0, 0, 6)
            };

            // Inside the 28-pixel row, the version label sits at y 4 and the date at y 6, placing
            // the smaller date text two pixels lower than the larger bold version text.
            var versionLabel = new Label
            {
                Text = $"Versie {entry.Version}",
                Font = new Font("Segoe UI", 11, FontStyle.Bold),
                AutoSize = true,
                Location = new Point(0, 4)
            };

            // PreferredWidth measures the version text before the label is laid out, so the date
            // starts 12 pixels right of where that text ends. The dd-MM-yyyy pattern prints day,
            // month and four-digit year separated by dashes.
            var dateLabel = new Label
            {
                Text = entry.Date.ToString("dd-MM-yyyy"),
                ForeColor = SystemColors.GrayText,
                AutoSize = true
            };

            // Position date right after version label
            dateLabel.Location = new Point(versionLabel.PreferredWidth + 12, 6);

            row.Controls.Add(versionLabel);
            row.Controls.Add(dateLabel);
            wrapper.Controls.Add(row);

            // Thin separator under header
            var hdivider = new Panel
            {
                Height = 1,
                Width = 520,
                BackColor = SystemColors.ControlLight,
                Margin = new Padding(0, 0, 0, 8)
            };
            wrapper.Controls.Add(hdivider);

            // Sections
            foreach (var section in entry.Sections)
            {
                // The small top margin sets each section title off from the last bullet of the
                // previous section.
                var sectionTitle = new Label
                {
                    Text = section.Title,
                    Font = new Font("Segoe UI", 9, FontStyle.Bold),
                    ForeColor = SystemColors.ControlDarkDark,
                    AutoSize = true,
                    Margin = new Padding(0, 4, 0, 2)
                };
                wrapper.Controls.Add(sectionTitle);

                foreach (var item in section.Items)
                {
                    // Each item occupies a single line of height 20. Its width of 510 plus the
                    // 8-pixel left indent gives 518 pixels, just inside the 520-pixel header
                    // width. AutoEllipsis cuts longer text off with an ellipsis instead of
                    // wrapping it.
                    var itemLabel = new Label
                    {
                        Text = $"• {item}",
                        AutoSize = false,
                        Width = 510,
                        Height = 20,
                        Margin = new Padding(8, 0, 0, 0),
                        AutoEllipsis = true
                    };
                    wrapper.Controls.Add(itemLabel);
                }
            }

            return wrapper;
        }
    }
}
