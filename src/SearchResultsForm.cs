/*
 * Searches YouTube through yt-dlp for videos or playlists and queues the chosen results. The
 * search starts once the window is shown. Each result becomes a checkable row, and thumbnails and
 * playlist video counts load afterwards without holding up the list. Toevoegen enqueues videos
 * directly and expands each playlist into its videos under the folder search term\playlist name,
 * then closes the window. Errors keep the window open and show in red in the status label.
 */
using System.Net.Http;
using YtDlpQueueDesktop.Services;

namespace YtDlpQueueDesktop;

/// <summary>
/// Non-modal window that searches YouTube for videos or playlists and adds the chosen results to
/// the queue.
/// </summary>
public class SearchResultsForm : Form
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };

    private readonly DownloadQueueService _queue;
    private readonly string _searchQuery;
    private readonly string _format;
    private readonly bool _isPlaylistSearch;
    private readonly Label _statusLabel;
    private readonly ListView _list;
    private readonly Button _addButton;

    public SearchResultsForm(DownloadQueueService queue, string searchQuery, string format, bool isPlaylistSearch)
    {
        _queue = queue;
        _searchQuery = searchQuery;
        _format = format;
        _isPlaylistSearch = isPlaylistSearch;

        Text = (isPlaylistSearch ? "Playlists zoeken: " : "Zoeken: ") + searchQuery;
        Icon = UiIcons.Main;
        ClientSize = new Size(760, 520);
        StartPosition = FormStartPosition.CenterParent;
        AutoScaleMode = AutoScaleMode.Dpi;
        BackColor = SystemColors.Control;

        _statusLabel = new Label
        {
            Text = $"Zoeken naar \"{searchQuery}\"...",
            Dock = DockStyle.Top,
            Height = 32,
            Padding = new Padding(8, 8, 8, 0),
        };

        _list = new ListView
        {
            Dock = DockStyle.Fill,
            View = View.Details,
            CheckBoxes = true,
            FullRowSelect = true,
            SmallImageList = new ImageList { ImageSize = new Size(80, 45), ColorDepth = ColorDepth.Depth32Bit },
        };
        _list.Columns.Add("Titel", 380);
        _list.Columns.Add("Kanaal", 180);
        _list.Columns.Add(isPlaylistSearch ? "Video's" : "Duur", 100);

        var buttons = new FlowLayoutPanel
        {
            FlowDirection = FlowDirection.RightToLeft,
            Dock = DockStyle.Bottom,
            AutoSize = true,
            Padding = new Padding(8),
        };
        var closeButton = new Button { Text = "Sluiten", AutoSize = true };
        closeButton.Click += (_, _) => Close();
        // Stays disabled until a search returns results, and again while adding runs, so a second
        // click cannot enqueue the same results twice.
        _addButton = new Button { Text = "Toevoegen", AutoSize = true, Enabled = false };
        _addButton.Click += async (_, _) => await AddChosenAsync();
        buttons.Controls.Add(closeButton);
        buttons.Controls.Add(_addButton);

        // Docked controls are laid out from the last added to the first, so the status label and
        // button bar take their strips first and the Fill list, added first, gets the space that
        // remains.
        Controls.Add(_list);
        Controls.Add(buttons);
        Controls.Add(_statusLabel);

        // Searching starts on Shown rather than in the constructor, so the window and its
        // searching message are already visible while yt-dlp runs.
        Shown += async (_, _) => await SearchAsync();
    }

    private async Task SearchAsync()
    {
        List<SearchResultItem> results;
        try
        {
            var runner = new YtDlpRunner();
            results = _isPlaylistSearch
                ? await runner.SearchPlaylistsAsync(_searchQuery)
                : await runner.SearchVideosAsync(_searchQuery);
        }
        catch (Exception ex)
        {
            ShowError("Zoeken mislukt: " + ex.Message);
            return;
        }

        if (results.Count == 0)
        {
            _statusLabel.Text = $"Geen resultaten gevonden voor \"{_searchQuery}\".";
            return;
        }

        _statusLabel.Text = $"Resultaten: {results.Count}. Vink aan wat je wilt downloaden en klik op Toevoegen.";
        foreach (var result in results)
        {
            // Tag keeps the result so AddChosenAsync can read it back from the rows; a missing
            // title shows the URL. Playlists show ... in the third column until their count
            // arrives.
            var row = new ListViewItem(result.Title ?? result.Url) { Tag = result };
            row.SubItems.Add(result.Channel ?? "");
            row.SubItems.Add(result.IsPlaylist ? "..." : result.Duration ?? "");
            _list.Items.Add(row);
            // Both loads are started and not awaited, so all rows appear at once and each
            // thumbnail and count fills in when its own task finishes.
            _ = LoadThumbnailAsync(row, result.ThumbnailUrl);
            if (result.IsPlaylist) _ = LoadVideoCountAsync(row, result);
        }
        _addButton.Enabled = true;
    }

    /// <summary>
    /// Each playlist's video count comes from its own flat listing, after the list shows.
    /// </summary>
    private async Task LoadVideoCountAsync(ListViewItem row, SearchResultItem result)
    {
        string text;
        try
        {
            // The count is the number of URLs the playlist expands to, so each playlist costs a
            // separate listing; any failure shows ? instead.
            text = (await _queue.ExpandUrlAsync(result.Url!)).Urls.Count.ToString();
        }
        catch
        {
            text = "?";
        }
        // The window may have closed while the listing ran, so the cell is written only while the
        // form still exists.
        if (!IsDisposed) row.SubItems[2].Text = text;
    }

    private async Task LoadThumbnailAsync(ListViewItem row, string? url)
    {
        if (url is null || !Uri.TryCreate(url, UriKind.Absolute, out var uri)) return;
        try
        {
            // A file URI is read from disk on a thread-pool thread; any other absolute URI is
            // fetched with the shared HttpClient.
            var data = uri.IsFile
                ? await Task.Run(() => File.ReadAllBytes(uri.LocalPath))
                : await Http.GetByteArrayAsync(uri);
            var image = Image.FromStream(new MemoryStream(data));
            if (IsDisposed) return;
            _list.SmallImageList!.Images.Add(url, image);
            row.ImageKey = url;
        }
        catch
        {
            // Zonder thumbnail tonen.
        }
    }

    private async Task AddChosenAsync()
    {
        // Checked rows take priority; only when none is checked are the selected rows used, so a
        // single highlighted row can be added without ticking it.
        var chosen = (_list.CheckedItems.Count > 0 ? _list.CheckedItems.Cast<ListViewItem>() : _list.SelectedItems.Cast<ListViewItem>())
            .Select(r => (SearchResultItem)r.Tag!)
            .ToList();
        if (chosen.Count == 0) return;

        _addButton.Enabled = false;
        _statusLabel.Text = "Toevoegen aan de wachtrij...";
        try
        {
            foreach (var result in chosen)
            {
                if (!result.IsPlaylist)
                {
                    _queue.Enqueue(result.Url!, _format, null);
                    continue;
                }

                // A playlist goes into the folder <search term>/<playlist name>.
                var expanded = await _queue.ExpandUrlAsync(result.Url!);
                // The sanitized search term becomes the parent folder and the playlist's folder
                // name from the listing the child; without that name, the sanitized title is used,
                // then the id.
                var folder = Path.Combine(YtDlpRunner.SafeFolderName(_searchQuery),
                    expanded.PlaylistFolder ?? YtDlpRunner.SafeFolderName(result.Title ?? result.Id ?? ""));
                foreach (var url in expanded.Urls)
                    _queue.Enqueue(url, _format, folder);
            }
        }
        catch (Exception ex)
        {
            // Results enqueued before the failure stay queued; the button is enabled again and the
            // window stays open.
            ShowError("Toevoegen mislukt: " + ex.Message);
            _addButton.Enabled = true;
            return;
        }
        Close();
    }

    private void ShowError(string message)
    {
        // Guards against an error that arrives after the window has closed.
        if (IsDisposed) return;
        _statusLabel.Text = message;
        _statusLabel.ForeColor = Color.Firebrick;
    }
}
