/*
 * Drives the app's real windows through the message loop. Each test builds a form and finds
 * controls with the recursive All walk by type and visible text, then clicks buttons. PumpUntil
 * runs events until background work, such as downloads, search results or cookie checks, shows up
 * in the controls. Modal dialogs run through ShowAndClick, which clicks only once a readiness
 * condition holds. The main-window and search tests go through the download queue service and the
 * tools folder prepared at module load, and read the video and playlist index written there.
 */
using YtDlpQueueDesktop.Controls;
using YtDlpQueueDesktop.Models;
using YtDlpQueueDesktop.Services;
using static YtDlpQueueDesktop.Tests.TestEnvironment;

namespace YtDlpQueueDesktop.Tests;

public class FormsTests
{
    /// <summary>
    /// xunit makes a new instance for each test, so this installs a fresh per-thread
    /// synchronization context on whichever thread runs that test, letting async continuations post
    /// back to it.
    /// </summary>
    public FormsTests() => UseFormsContext();

    [Fact]
    public void MainWindowQueuesATypedUrlAndShowsItsProgressInTheGrid()
    {
        var output = Path.Combine(Root, "main-out");
        // Saved before the form is built; the later "Workers: 1/3" text and the file showing up in
        // output only hold if the form reads these settings.
        SettingsStore.Save(new AppSettings { OutputDirectory = output, MaxConcurrentDownloads = 3, CookiesFilePath = ToolPaths.CookiesPath });
        using var form = new MainForm();
        form.Show();
        var controls = All(form).ToList();
        // The header label is expected to repeat the window title.
        Assert.Contains(controls, c => c is Label && c.Text == form.Text);
        Assert.Contains(controls, c => c is Button && c.Text == "♥");
        Assert.Contains(controls, c => c is Button && c.Text == "?");
        var grid = controls.OfType<DataGridView>().Single();
        Assert.IsType<DataGridViewProgressColumn>(grid.Columns["Progress"]);

        // Single throws if the main form ever holds more than one TextBox, so adding one breaks
        // this lookup.
        controls.OfType<TextBox>().Single().Text = WatchUrl("kat00000001");
        controls.OfType<Button>().Single(b => b.Text == "Toevoegen").PerformClick();
        // The `is int and > 0` pattern rejects a null or non-int cell, so this waits for a
        // download that has actually made progress.
        Assert.True(PumpUntil(() => grid.Rows.Count == 1 && grid.Rows[0].Cells["Progress"].Value is int and > 0));
        Assert.Equal("Kat speelt piano", grid.Rows[0].Cells["Title"].Value);
        Assert.Equal("MP4", grid.Rows[0].Cells["Format"].Value);
        Assert.Equal("Annuleren", grid.Rows[0].Cells["Action"].Value);
        // One running worker against the limit of 3 saved above.
        Assert.Equal("Workers: 1/3", controls.OfType<Label>().Single(l => l.Text.StartsWith("Workers")).Text);
        Assert.True(PumpUntil(() => (string)grid.Rows[0].Cells["Status"].Value == "Voltooid"));
        // The file name is the index title plus ".mp4", following the MP4 format shown in the row.
        Assert.True(File.Exists(Path.Combine(output, "Kat speelt piano.mp4")));
        form.Close();
    }

    [Fact]
    public void AboutShowsBothDonationImagesAndChangelogListsNewestFirst()
    {
        using var about = new AboutForm();
        // Counts the picture boxes over every nested control, not only the top-level ones.
        Assert.Equal(2, All(about).OfType<PictureBox>().Count());

        using var changelog = new ChangelogForm();
        changelog.Show();
        var versions = All(changelog).OfType<Label>().Where(l => l.Text.StartsWith("Versie ")).ToList();
        Assert.Equal(new[] { "Versie 1.1.0", "Versie 1.0.0" }, versions.Select(l => l.Text));
        // Control order need not match layout, so screen positions confirm the newest version is
        // drawn above the older one.
        Assert.True(versions[0].PointToScreen(Point.Empty).Y < versions[1].PointToScreen(Point.Empty).Y);
        Assert.Contains(All(changelog), c => c.Text == "23-06-2026");
        changelog.Close();
    }

    [Fact]
    public void HelpScrollsThroughUseAndProblemSolvingAndSluitenCloses()
    {
        using var help = new HelpForm();
        var panel = All(help).OfType<FlowLayoutPanel>().Single();
        // Clicks only once the panel's content is taller than its visible area, so there really is
        // something to scroll.
        var result = ShowAndClick(help, "Sluiten", () => panel.DisplayRectangle.Height > panel.ClientSize.Height);
        Assert.Equal(DialogResult.OK, result);
        Assert.True(panel.AutoScroll);
        var titles = All(help).OfType<Label>().Select(l => l.Text).ToList();
        Assert.Contains("Zoeken", titles);
        Assert.Contains("403-fouten", titles);
        Assert.Contains("Zscaler of SSL-interceptie", titles);
    }

    [Fact]
    public void SettingsAreSavedOrKeptAndShowTheCookieStatus()
    {
        // With no cookie file, the status must end on the missing-cookies text.
        File.Delete(ToolPaths.CookiesPath);
        var current = new AppSettings { OutputDirectory = "/oud", MaxConcurrentDownloads = 2 };

        using var saved = new SettingsForm(current);
        // The first TextBox found is taken to be the output directory.
        All(saved).OfType<TextBox>().First().Text = "/nieuw";
        All(saved).OfType<NumericUpDown>().Single().Value = 4;
        // The status starts as "Controleren..." and changes asynchronously, so the button is
        // clicked only after it has changed.
        var status = All(saved).OfType<Label>().Single(l => l.Text == "Controleren...");
        Assert.Equal(DialogResult.OK, ShowAndClick(saved, "Opslaan", () => status.Text != "Controleren..."));
        Assert.Equal("Status: Cookies ontbreken", status.Text);
        // The form had no cookies path, yet Result carries ToolPaths.CookiesPath.
        Assert.Equal(("/nieuw", 4, ToolPaths.CookiesPath), (saved.Result.OutputDirectory, saved.Result.MaxConcurrentDownloads, saved.Result.CookiesFilePath));

        Directory.CreateDirectory(Path.GetDirectoryName(ToolPaths.CookiesPath)!);
        // One tab-separated cookie line in the Netscape cookie-file layout (domain, subdomain
        // flag, path, secure, expiry, name, value), so the status reports a validity end.
        File.WriteAllText(ToolPaths.CookiesPath, ".youtube.com\tTRUE\t/\tTRUE\t4102444800\tSID\tabc\n");
        using var cancelled = new SettingsForm(current);
        All(cancelled).OfType<TextBox>().First().Text = "/weg";
        status = All(cancelled).OfType<Label>().Single(l => l.Text == "Controleren...");
        Assert.Equal(DialogResult.Cancel, ShowAndClick(cancelled, "Annuleren", () => status.Text != "Controleren..."));
        Assert.StartsWith("Status: Cookies geldig tot ", status.Text);
        // Cancelling leaves Result at the original settings despite the edited text box.
        Assert.Equal("/oud", cancelled.Result.OutputDirectory);
        File.Delete(ToolPaths.CookiesPath);
    }

    [Fact]
    public void VideoSearchListsResultsWithThumbnailAndAddsTheChosenOne()
    {
        var queue = new DownloadQueueService(new AppSettings { OutputDirectory = Root, MaxConcurrentDownloads = 1 });
        // The last argument picks video (false) or playlist (true) search, as the two tests show.
        var form = new SearchResultsForm(queue, "KAT", "audio", false);
        form.Show();
        var list = All(form).OfType<ListView>().Single();
        // Two titles contain "kat" in any case, and only the first has a thumbnail, hence one
        // image.
        Assert.True(PumpUntil(() => list.Items.Count == 2 && list.SmallImageList!.Images.Count == 1));
        // Durations come from seconds: 75 gives "1:15", and 3725 gives "1:02:05" (1 h, 2 min, 5
        // s).
        Assert.Equal(new[] { "Kat speelt piano|Dieren|1:15", "Hond en kat|Dieren|1:02:05" },
            list.Items.Cast<ListViewItem>().Select(i => string.Join("|", i.SubItems.Cast<ListViewItem.ListViewSubItem>().Select(s => s.Text))));
        Assert.Equal(new Uri(Path.Combine(Site, "t.png")).AbsoluteUri, list.Items[0].ImageKey);
        Assert.Equal(list.Items[0].ImageKey, list.SmallImageList.Images.Keys[0]);

        // Checking only the second item means just that video is queued.
        list.Items[1].Checked = true;
        All(form).OfType<Button>().Single(b => b.Text == "Toevoegen").PerformClick();
        Assert.True(PumpUntil(() => form.IsDisposed));
        var item = queue.Items.Single();
        // A single video gets no playlist folder, and the format string passed to the form carries
        // through.
        Assert.Equal((WatchUrl("kat00000002"), "audio", (string?)null), (item.Url, item.Format, item.PlaylistFolder));
    }

    [Fact]
    public void PlaylistSearchFillsInCountsAndQueuesUnderTermAndPlaylist()
    {
        var queue = new DownloadQueueService(new AppSettings { OutputDirectory = Root, MaxConcurrentDownloads = 1 });
        var form = new SearchResultsForm(queue, "katten", "mp4", true);
        form.Show();
        var list = All(form).OfType<ListView>().Single();
        // The playlist lists three IDs, including one absent from the video list, and the count
        // column shows all three.
        Assert.True(PumpUntil(() => list.Items.Count == 1 && list.Items[0].SubItems[2].Text == "3"));
        list.Items[0].Checked = true;
        All(form).OfType<Button>().Single(b => b.Text == "Toevoegen").PerformClick();
        Assert.True(PumpUntil(() => form.IsDisposed));
        // Every playlist entry is queued, including the ID the index doesn't describe.
        Assert.Equal(3, queue.Items.Count);
        // The folder is the search term, then the playlist title with ':' replaced by '_':
        // "Katten: de mooiste" becomes "Katten_ de mooiste".
        Assert.All(queue.Items, i => Assert.Equal(Path.Combine("katten", "Katten_ de mooiste"), i.PlaylistFolder));

        using var none = new SearchResultsForm(queue, "bestaatniet", "mp4", false);
        none.Show();
        Assert.True(PumpUntil(() => All(none).Any(c => c.Text == "Geen resultaten gevonden voor \"bestaatniet\".")));
    }
}
