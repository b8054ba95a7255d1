/*
 * Main window that turns a typed URL or search text into download-queue entries and shows the
 * queue in a grid. The constructor loads settings, builds the queue service from them, builds the
 * UI and warns about missing tool files. It then subscribes to the queue's change event and only
 * then starts the queue. Every change schedules RefreshGrid on the UI thread, which matches grid
 * rows to queue items by the Guid stored in each row's Tag. Row actions (the button column and the
 * right-click menu) look the item up again by that Guid and call Cancel, Retry or Remove on the
 * queue, and closing the form shuts the queue down.
 */
using YtDlpQueueDesktop.Controls;
using YtDlpQueueDesktop.Models;
using YtDlpQueueDesktop.Services;

namespace YtDlpQueueDesktop;

public class MainForm : Form
{
    private readonly DownloadQueueService _queue;
    /// <summary>
    /// Replaced as a whole by OpenSettings after the settings dialog is confirmed, and then passed
    /// on to the queue.
    /// </summary>
    private AppSettings _settings;

    /// <summary>
    /// These are assigned inside the BuildUi helpers, which the constructor runs before anything
    /// reads them, hence the null-forgiving initialisers.
    /// </summary>
    private TextBox _urlBox = null!;
    private ComboBox _formatBox = null!;
    private Button _addButton = null!;
    private Button _settingsButton = null!;
    private Label _workersLabel = null!;
    private DataGridView _grid = null!;

    public MainForm()
    {
        _settings = SettingsStore.Load();
        _queue = new DownloadQueueService(_settings);

        // Ensure the corporate Zscaler root CA is installed before any download runs,
        // so HTTPS connections aren't rejected behind TLS inspection.
        ZscalerCertInstaller.EnsureInstalled();

        // BuildUi must run before the change handler is attached, because RefreshGrid writes to
        // _grid and _workersLabel.
        BuildUi();

        // A missing tool only produces a warning; the form still opens and the queue still starts.
        var (toolsPresent, missingTools) = ToolPaths.Check();
        if (!toolsPresent)
        {
            MessageBox.Show(
                "De volgende bestanden ontbreken in de tools-map:\n\n"
                + string.Join("\n", missingTools.Select(m => "  • " + m))
                + "\n\nVerwacht in:\n  " + ToolPaths.ToolsDir
                + "\n\nDownloads zullen mislukken totdat deze bestanden aanwezig zijn.",
                "Ontbrekende tools",
                MessageBoxButtons.OK,
                MessageBoxIcon.Warning);
        }

        // Marshal queue-change notifications onto the UI thread regardless of which
        // thread the queue's worker runs on. Guard against the form being disposed
        // between the event firing and BeginInvoke running (e.g. during shutdown).
        _queue.OnChange += () =>
        {
            try
            {
                // BeginInvoke needs a window handle, so notifications before the handle exists are
                // dropped. Nothing is lost for long, because RefreshGrid rebuilds every row from
                // the queue's full current state on the next change.
                if (IsHandleCreated && !IsDisposed)
                {
                    BeginInvoke(new MethodInvoker(RefreshGrid));
                }
            }
            catch (ObjectDisposedException)
            {
                // UI torn down concurrently; safe to drop the notification
            }
            catch (InvalidOperationException)
            {
                // Handle invalidated mid-call; safe to drop the notification
            }
        };
        // Started after the subscription above, so changes made once the workers run are reported
        // to the grid.
        _queue.Start();
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        // The queue is shut down before the base closing logic runs.
        _queue.Shutdown();
        base.OnFormClosing(e);
    }

    private void BuildUi()
    {
        Text = "yt-dlp Queue";
        Icon = UiIcons.Main;
        ClientSize = new Size(1000, 600);
        AutoScaleMode = AutoScaleMode.Dpi;
        // Follow the Windows system theme.
        BackColor = SystemColors.Control;
        ForeColor = SystemColors.ControlText;
        // Keeps the four-column input row and the grid columns from collapsing to unusable widths.
        MinimumSize = new Size(760, 400);

        var header = BuildHeader();
        var inputRow = BuildInputRow();
        _grid = BuildGrid();

        // Docking is laid out from the last-added control backwards: the header docks at the top
        // first, then the input row below it, and the grid fills what remains.
        Controls.Add(_grid);
        Controls.Add(inputRow);
        Controls.Add(header);
    }

    /// <summary>
    /// A header panel with the title on the left; the about and help buttons and the worker label
    /// on the right are positioned by hand on every resize rather than anchored.
    /// </summary>
    private Control BuildHeader()
    {
        var panel = new Panel
        {
            Dock = DockStyle.Top,
            Height = 46,
            Padding = new Padding(12, 0, 12, 0),
            BackColor = SystemColors.Control,
        };

        var title = new Label
        {
            Text = "yt-dlp Queue",
            Font = new Font("Segoe UI", 12, FontStyle.Bold),
            ForeColor = SystemColors.ControlText,
            AutoSize = true,
            Anchor = AnchorStyles.Left,
            Location = new Point(12, 12),
        };

        var helpButton = new Button
        {
            Text = "?",
            Width = 28,
            Height = 28,
            FlatStyle = FlatStyle.Flat,
            Font = new Font("Segoe UI", 9, FontStyle.Bold),
            Cursor = Cursors.Hand,
        };
        helpButton.FlatAppearance.BorderSize = 1;
        helpButton.Click += (_, _) =>
        {
            using var form = new HelpForm();
            form.ShowDialog(this);
        };

        var aboutButton = new Button
        {
            Text = "♥",
            Width = 28,
            Height = 28,
            FlatStyle = FlatStyle.Flat,
            Font = new Font("Segoe UI", 9, FontStyle.Bold),
            Cursor = Cursors.Hand,
            ForeColor = Color.Firebrick,
        };
        aboutButton.FlatAppearance.BorderSize = 1;
        aboutButton.Click += (_, _) =>
        {
            using var form = new AboutForm();
            form.ShowDialog(this);
        };

        _workersLabel = new Label
        {
            Text = "Workers: 0/0",
            ForeColor = SystemColors.GrayText,
            AutoSize = true,
            Anchor = AnchorStyles.Right,
        };

        panel.Resize += (_, _) =>
        {
            // The controls are placed right to left with fixed gaps: with a 1000-pixel panel and
            // an 80-pixel label, the label sits at x=908, help at 1000-80-28-20=872 (ending at
            // 900, an 8-pixel gap) and about at 836 (ending at 864).
            _workersLabel.Location = new Point(panel.Width - _workersLabel.Width - 12, 16);
            helpButton.Location = new Point(panel.Width - _workersLabel.Width - helpButton.Width - 20, 9);
            aboutButton.Location = new Point(panel.Width - _workersLabel.Width - helpButton.Width - aboutButton.Width - 28, 9);
        };

        var divider = new Panel
        {
            Dock = DockStyle.Bottom,
            Height = 1,
            BackColor = SystemColors.ControlDark,
        };

        panel.Controls.Add(title);
        panel.Controls.Add(aboutButton);
        panel.Controls.Add(helpButton);
        panel.Controls.Add(_workersLabel);
        panel.Controls.Add(divider);
        return panel;
    }

    private Control BuildInputRow()
    {
        // The URL column takes the width left after the three fixed columns of 130, 100 and 100
        // pixels.
        var row = new TableLayoutPanel
        {
            Dock = DockStyle.Top,
            Height = 48,
            ColumnCount = 4,
            Padding = new Padding(12, 8, 12, 8),
            BackColor = SystemColors.Control,
        };
        row.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));   // URL - takes remaining space
        row.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 130));  // Format
        row.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 100));  // Add button
        row.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 100));  // Settings button
        row.RowStyles.Add(new RowStyle(SizeType.Percent, 100));

        _urlBox = new TextBox
        {
            Dock = DockStyle.Fill,
            PlaceholderText = "URL, zoekterm, of zoekterm! voor playlists — druk op Enter...",
            Margin = new Padding(0, 3, 8, 3),
        };
        _urlBox.KeyDown += (_, e) =>
        {
            if (e.KeyCode == Keys.Enter)
            {
                // Suppressing the key press stops the Enter key from reaching the single-line text
                // box after the item has been queued.
                e.SuppressKeyPress = true;
                AddToQueue();
            }
        };

        _formatBox = new ComboBox
        {
            Dock = DockStyle.Fill,
            DropDownStyle = ComboBoxStyle.DropDownList,
            Margin = new Padding(0, 3, 8, 3),
        };
        _formatBox.Items.AddRange(new object[] { "Video (beste kwaliteit)", "Video (MP4)", "Audio (mp3)" });
        // Index 1 preselects MP4; AddToQueue maps the selected index to the format string.
        _formatBox.SelectedIndex = 1;

        _addButton = new Button
        {
            Text = "Toevoegen",
            Dock = DockStyle.Fill,
            Margin = new Padding(0, 3, 8, 3),
            UseVisualStyleBackColor = true,
        };
        _addButton.Click += (_, _) => AddToQueue();

        _settingsButton = new Button
        {
            Text = "Instellingen",
            Dock = DockStyle.Fill,
            Margin = new Padding(0, 3, 0, 3),
            UseVisualStyleBackColor = true,
        };
        _settingsButton.Click += (_, _) => OpenSettings();

        row.Controls.Add(_urlBox, 0, 0);
        row.Controls.Add(_formatBox, 1, 0);
        row.Controls.Add(_addButton, 2, 0);
        row.Controls.Add(_settingsButton, 3, 0);
        return row;
    }

    private DataGridView BuildGrid()
    {
        // The grid itself is editable only so that the Action button column can be clicked; the
        // loop below makes every other column read-only. The column Names are the keys used by
        // RefreshGrid and Grid_CellClick.
        var grid = new DataGridView
        {
            Dock = DockStyle.Fill,
            AllowUserToAddRows = false,
            AllowUserToDeleteRows = false,
            AllowUserToResizeRows = false,
            ReadOnly = false,
            RowHeadersVisible = false,
            SelectionMode = DataGridViewSelectionMode.FullRowSelect,
            MultiSelect = false,
            AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
            ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing,
            RowTemplate = new DataGridViewRow { Height = 28 },
            Margin = new Padding(12, 0, 12, 12),
            ShowCellToolTips = true,
            // Track the system theme.
            BackgroundColor = SystemColors.Window,
        };

        grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Title", HeaderText = "Titel / URL", FillWeight = 20 });
        grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Format", HeaderText = "Type", FillWeight = 8 });
        grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Status", HeaderText = "Status", FillWeight = 30 });
        grid.Columns.Add(new DataGridViewProgressColumn { Name = "Progress", HeaderText = "Voortgang", FillWeight = 14 });
        grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Speed", HeaderText = "Snelheid", FillWeight = 10 });
        grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Eta", HeaderText = "ETA", FillWeight = 6 });
        // The button caption is taken from each cell's value, which RefreshGrid sets per status,
        // not from the column's Text.
        grid.Columns.Add(new DataGridViewButtonColumn { Name = "Action", HeaderText = "", Text = "Annuleren", UseColumnTextForButtonValue = false, FillWeight = 10 });

        // Only the action button column is interactive; all other cells are read-only.
        foreach (DataGridViewColumn col in grid.Columns)
        {
            col.SortMode = DataGridViewColumnSortMode.NotSortable;
            col.ReadOnly = col.Name != "Action";
        }

        // Right-click context menu. The menu items decide their own visibility per
        // right-clicked row (copy error only when there's an error; remove only for rows
        // that aren't actively running), and the whole menu is suppressed if the row has
        // nothing applicable — e.g. right-clicking an Active row or a column header.
        var copyErrorMenuItem = new ToolStripMenuItem("Foutmelding kopiëren naar klembord");
        copyErrorMenuItem.Click += (_, _) => CopyErrorToClipboard();

        var removeMenuItem = new ToolStripMenuItem("Verwijderen uit wachtrij");
        removeMenuItem.Click += (_, _) => RemoveContextRow();

        var gridContextMenu = new ContextMenuStrip();
        gridContextMenu.Items.Add(copyErrorMenuItem);
        gridContextMenu.Items.Add(removeMenuItem);
        // This reads the row index stored by CellMouseDown, so a right-click on a header (index
        // -1) or on a row whose item has left the queue finds no item and cancels the menu.
        gridContextMenu.Opening += (_, e) =>
        {
            var item = GetItemForRow(_contextMenuRowIndex);
            if (item == null)
            {
                e.Cancel = true;
                return;
            }

            copyErrorMenuItem.Available = !string.IsNullOrEmpty(item.ErrorMessage);
            removeMenuItem.Available = item.Status != DownloadStatus.Bezig;

            if (!copyErrorMenuItem.Available && !removeMenuItem.Available)
            {
                e.Cancel = true;
            }
        };
        grid.ContextMenuStrip = gridContextMenu;

        grid.CellMouseDown += (_, e) =>
        {
            // Select the row under the cursor on right-click (not only left-click),
            // so the context menu always acts on the row the user actually clicked.
            // Index 0 is the first row (zero-indexed), so it must be treated as a
            // regular row — only a negative index means "no row under the cursor".
            if (e.Button != MouseButtons.Right)
            {
                return;
            }

            // Negative indexes are stored as well, so a header right-click replaces the previous
            // row and the menu stays closed.
            _contextMenuRowIndex = e.RowIndex;
            if (e.RowIndex >= 0)
            {
                grid.ClearSelection();
                grid.Rows[e.RowIndex].Selected = true;
            }
        };

        grid.CellClick += Grid_CellClick;
        return grid;
    }

    /// <summary>
    /// -1 means no row; set only on right mouse-down.
    /// </summary>
    private int _contextMenuRowIndex = -1;

    /// <summary>
    /// Returns null when the index is out of range, when the row carries no Guid tag, or when the
    /// item was removed from the queue since the row was drawn.
    /// </summary>
    private DownloadItem? GetItemForRow(int rowIndex)
    {
        if (rowIndex < 0 || rowIndex >= _grid.Rows.Count)
        {
            return null;
        }

        if (_grid.Rows[rowIndex].Tag is not Guid id)
        {
            return null;
        }

        return _queue.Items.FirstOrDefault(i => i.Id == id);
    }

    private void CopyErrorToClipboard()
    {
        var item = GetItemForRow(_contextMenuRowIndex);
        if (!string.IsNullOrEmpty(item?.ErrorMessage))
        {
            // Clipboard access needs an STA thread, which the entry point declares.
            Clipboard.SetText(item.ErrorMessage);
        }
    }

    private void RemoveContextRow()
    {
        var item = GetItemForRow(_contextMenuRowIndex);
        if (item != null)
        {
            _queue.Remove(item.Id);
        }
    }

    /// <summary>
    /// Declared async void because it runs from key and click handlers; any exception from URL
    /// expansion is caught below and shown instead.
    /// </summary>
    private async void AddToQueue()
    {
        var text = _urlBox.Text.Trim();
        if (string.IsNullOrWhiteSpace(text))
        {
            return;
        }

        // Index 0, and any unexpected index, falls through to "video".
        var format = _formatBox.SelectedIndex switch
        {
            1 => "mp4",
            2 => "audio",
            _ => "video",
        };

        // The box is cleared before the await, so the user can type the next entry while the URL
        // is being expanded.
        _urlBox.Clear();
        _urlBox.Focus();

        if (!LooksLikeUrl(text))
        {
            // Treat as a search instead of a direct URL. A trailing "!" means
            // "treat this as a playlist search".
            var isPlaylistSearch = text.EndsWith('!');
            // For "lofi mix !" the last character is cut and the trailing space trimmed, giving
            // "lofi mix" as a playlist search.
            var searchQuery = isPlaylistSearch
                ? text[..^1].TrimEnd()
                : text;

            var searchForm = new SearchResultsForm(_queue, searchQuery, format, isPlaylistSearch);
            // Non-modal so multiple searches can stay open simultaneously.
            searchForm.Show(this);
            return;
        }

        ExpandResult result;
        try
        {
            // The await resumes on the UI thread, so the message boxes and Enqueue calls below run
            // there.
            result = await _queue.ExpandUrlAsync(text);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, $"Kan URL niet uitlezen: {ex.Message}", "Fout", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return;
        }

        // Up to 50 URLs are added without asking; 51 or more need a Yes.
        if (result.Urls.Count > 50)
        {
            var confirm = MessageBox.Show(
                this,
                $"Deze playlist bevat {result.Urls.Count} video's. Wil je ze allemaal toevoegen aan de wachtrij?",
                "Grote playlist",
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Question);
            if (confirm != DialogResult.Yes)
            {
                return;
            }
        }

        foreach (var u in result.Urls)
        {
            // Every expanded URL gets the same format and the same playlist folder from the
            // expansion result.
            _queue.Enqueue(u, format, result.PlaylistFolder);
        }
    }

    private static bool LooksLikeUrl(string text)
    {
        // Only absolute http or https URIs count; a bare host name without a scheme, or another
        // scheme, is sent down the search path.
        return Uri.TryCreate(text, UriKind.Absolute, out var uri)
            && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps);
    }

    /// <summary>
    /// Nothing changes unless the dialog returns OK.
    /// </summary>
    private void OpenSettings()
    {
        using var form = new SettingsForm(_settings);
        if (form.ShowDialog(this) != DialogResult.OK)
        {
            return;
        }

        // Compared before _settings is overwritten, since afterwards both sides would be the same
        // object.
        var maxChanged = form.Result.MaxConcurrentDownloads != _settings.MaxConcurrentDownloads;
        _settings = form.Result;
        SettingsStore.Save(_settings);
        _queue.UpdateSettings(_settings);

        if (maxChanged)
        {
            MessageBox.Show(
                this,
                "Het aantal gelijktijdige downloads wordt actief na het herstarten van de app.",
                "Instellingen opgeslagen",
                MessageBoxButtons.OK,
                MessageBoxIcon.Information);
        }
    }

    /// <summary>
    /// Header clicks arrive with a negative row or column index and are ignored.
    /// </summary>
    private void Grid_CellClick(object? sender, DataGridViewCellEventArgs e)
    {
        if (e.RowIndex < 0 || e.ColumnIndex < 0)
        {
            return;
        }

        var col = _grid.Columns[e.ColumnIndex];
        if (col.Name != "Action")
        {
            return;
        }

        if (_grid.Rows[e.RowIndex].Tag is not Guid id)
        {
            return;
        }

        // The item is looked up by Guid, not by row position, so the action hits the right item
        // even if rows were reconciled since the grid was drawn.
        var item = _queue.Items.FirstOrDefault(i => i.Id == id);
        if (item == null)
        {
            return;
        }

        // The cases mirror the button captions set in RefreshGrid, so the button always does what
        // its caption says.
        switch (item.Status)
        {
            case DownloadStatus.Wachtend:
            case DownloadStatus.Bezig:
                _queue.Cancel(id);
                break;
            case DownloadStatus.Mislukt:
            case DownloadStatus.Geannuleerd:
                _queue.Retry(id);
                break;
            // Every other status, such as Voltooid, removes the item.
            default:
                _queue.Remove(id);
                break;
        }
    }

    /// <summary>
    /// Runs only on the UI thread, through the BeginInvoke in the constructor's change handler.
    /// </summary>
    private void RefreshGrid()
    {
        var items = _queue.Items;

        // Reconcile rows with queue items instead of clearing and re-adding everything,
        // which would otherwise flicker, steal focus while redrawing, and produce overly
        // chatty accessibility notifications on each progress tick.
        var existingRows = _grid.Rows.Cast<DataGridViewRow>()
            .Where(r => r.Tag is Guid)
            .ToDictionary(r => (Guid)r.Tag!, r => r);

        // Remove rows whose items are gone (e.g. cleared).
        foreach (var (id, row) in existingRows)
        {
            if (!items.Any(i => i.Id == id))
            {
                // Removing is safe here because the loop walks the dictionary, not the grid's row
                // collection.
                _grid.Rows.Remove(row);
            }
        }

        foreach (var item in items)
        {
            DataGridViewRow row;
            if (existingRows.TryGetValue(item.Id, out var existing))
            {
                row = existing;
            }
            else
            {
                // New items are appended at the bottom and tagged with their Guid so later
                // refreshes update this row in place.
                var index = _grid.Rows.Add();
                row = _grid.Rows[index];
                row.Tag = item.Id;
            }

            // The URL is shown until the queue provides a title.
            row.Cells["Title"].Value = item.Title ?? item.Url;
            row.Cells["Format"].Value =
                item.Format == "audio" ? "Audio" :
                item.Format == "mp4" ? "MP4" : "Video";

            var statusCell = row.Cells["Status"];
            // A failed item shows its error after a prefix, a running item with a message shows
            // that message, and every other case shows the enum name.
            statusCell.Value =
                item.Status == DownloadStatus.Mislukt && !string.IsNullOrEmpty(item.ErrorMessage) ? $"Mislukt: {item.ErrorMessage}" :
                item.Status == DownloadStatus.Bezig && !string.IsNullOrEmpty(item.ErrorMessage) ? item.ErrorMessage! :
                item.Status.ToString();
            statusCell.Style.ForeColor = StatusColor(item.Status);
            // Set to empty rather than null so a tooltip from an earlier error is cleared.
            statusCell.ToolTipText = item.ErrorMessage ?? "";
            row.Cells["Title"].ToolTipText = item.Url;

            // The progress column draws this value as a bar.
            row.Cells["Progress"].Value = item.ProgressPercent;
            row.Cells["Speed"].Value = item.Speed ?? "";
            row.Cells["Eta"].Value = string.IsNullOrEmpty(item.Eta) ? "" : $"ETA {item.Eta}";

            var actionCell = row.Cells["Action"];
            actionCell.Value = item.Status switch
            {
                DownloadStatus.Wachtend or DownloadStatus.Bezig => "Annuleren",
                DownloadStatus.Mislukt or DownloadStatus.Geannuleerd => "Opnieuw proberen",
                _ => "Verwijderen",
            };
        }

        // Shows running downloads against the configured maximum.
        _workersLabel.Text = $"Workers: {_queue.ActiveCount}/{_queue.MaxConcurrent}";
    }

    /// <summary>
    /// Wachtend and any other status not listed fall back to the system's gray text colour.
    /// </summary>
    private static Color StatusColor(DownloadStatus status) => status switch
    {
        DownloadStatus.Bezig => Color.Blue,
        DownloadStatus.Voltooid => Color.Green,
        DownloadStatus.Mislukt => Color.Red,
        DownloadStatus.Geannuleerd => Color.DarkOrange,
        _ => SystemColors.GrayText,
    };
}
