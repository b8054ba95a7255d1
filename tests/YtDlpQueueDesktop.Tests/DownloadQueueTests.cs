/*
 * Runs DownloadQueueService against the tool at ToolPaths.YtDlp, and adds direct checks of
 * BuildArguments and YtDlpRunner.ToException. Each queue test starts its own queue through
 * StartQueue, with two workers and a fresh output folder, and Dispose shuts every started queue
 * down. Asynchronous outcomes are checked by polling the live DownloadItem objects with WaitFor.
 */
using YtDlpQueueDesktop.Models;
using YtDlpQueueDesktop.Services;
using static YtDlpQueueDesktop.Tests.TestEnvironment;

namespace YtDlpQueueDesktop.Tests;

public class DownloadQueueTests : IDisposable
{
    /// <summary>
    /// Each test instance gets its own folder, so file assertions never see another test's
    /// downloads.
    /// </summary>
    private readonly string _output = Path.Combine(Root, "out-" + Guid.NewGuid().ToString("N"));
    private readonly List<DownloadQueueService> _queues = new();

    /// <summary>
    /// Shutdown cancels each queue's workers and running downloads so none outlive the test.
    /// </summary>
    public void Dispose() => _queues.ForEach(q => q.Shutdown());

    private DownloadQueueService StartQueue(string? output = null, string? cookies = null)
    {
        var queue = new DownloadQueueService(new AppSettings
        {
            OutputDirectory = output ?? _output,
            MaxConcurrentDownloads = 2,
            CookiesFilePath = cookies ?? ToolPaths.CookiesPath,
        });
        queue.Start();
        _queues.Add(queue);
        return queue;
    }

    /// <summary>
    /// Polls every 50 ms and returns false at the deadline, so Assert.True fails instead of
    /// hanging; the 40 s default leaves room for slow runs.
    /// </summary>
    private static async Task<bool> WaitFor(Func<bool> condition, int seconds = 40)
    {
        var end = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition())
        {
            if (DateTime.UtcNow > end) return false;
            await Task.Delay(50);
        }
        return true;
    }

    [Fact]
    public async Task PlaylistIsQueuedIntoItsFolderAsMp3WithTwoWorkersAndUnavailableVideoLeaves()
    {
        var queue = StartQueue();
        var expanded = await queue.ExpandUrlAsync("https://www.youtube.com/playlist?list=PLkat");
        Assert.Equal("Katten_ de mooiste", expanded.PlaylistFolder);
        Assert.Equal(new[] { WatchUrl("kat00000001"), WatchUrl("kat00000002"), WatchUrl("weg00000000") }, expanded.Urls);

        foreach (var url in expanded.Urls) queue.Enqueue(url, "audio", expanded.PlaylistFolder);
        // Both workers are Bezig at the same time, which shows the two downloads run in parallel.
        Assert.True(await WaitFor(() => queue.ActiveCount == 2));
        // weg00000000 is expected to fail as unavailable and leave the queue, so only two items
        // remain, both Voltooid.
        Assert.True(await WaitFor(() => queue.Items.Count == 2 && queue.Items.All(i => i.Status == DownloadStatus.Voltooid)));
        var folder = Path.Combine(_output, "Katten_ de mooiste");
        Assert.Equal(new[] { "Hond en kat.mp3", "Kat speelt piano.mp3" }, Directory.GetFiles(folder).Select(Path.GetFileName).OrderBy(f => f));
        // Completed items drop out after ten seconds, hence the 15 s limit.
        Assert.True(await WaitFor(() => queue.Items.Count == 0, 15));
    }

    [Fact]
    public async Task CancelEndsARunningDownloadAndRetryRunsItAgain()
    {
        var queue = StartQueue();
        queue.Enqueue(WatchUrl("zee00000001"), "mp4", null);
        var item = queue.Items.Single();
        // Progress strictly between 0 and 100 means the download is midway; the title comes from
        // the destination line.
        Assert.True(await WaitFor(() => item.ProgressPercent is > 0 and < 100));
        Assert.Equal("Zee", item.Title);
        Assert.NotNull(item.Speed);
        Assert.NotNull(item.Eta);

        queue.Cancel(item.Id);
        Assert.True(await WaitFor(() => item.Status == DownloadStatus.Geannuleerd && queue.ActiveCount == 0));
        var part = Path.Combine(_output, "Zee.mp4.part");
        // A .part file whose size is unchanged after 600 ms shows the cancelled process has
        // stopped writing.
        var size = new FileInfo(part).Length;
        await Task.Delay(600);
        Assert.Equal(size, new FileInfo(part).Length);

        queue.Retry(item.Id);
        Assert.True(await WaitFor(() => item.Status == DownloadStatus.Voltooid));
        Assert.True(File.Exists(Path.Combine(_output, "Zee.mp4")));
    }

    [Fact]
    public async Task FailuresAreShownOrTakeTheItemOut()
    {
        // An output folder under /proc cannot be written, so yt-dlp fails and the item ends
        // Mislukt with its message kept.
        var queue = StartQueue(output: "/proc/niet-schrijfbaar");
        queue.Enqueue(WatchUrl("zee00000001"), "video", null);
        var failed = queue.Items.Single();
        Assert.True(await WaitFor(() => failed.Status == DownloadStatus.Mislukt));
        Assert.Contains("unable to open for writing", failed.ErrorMessage);

        queue.Remove(failed.Id);
        Assert.Empty(queue.Items);

        var error = await Assert.ThrowsAnyAsync<Exception>(() => queue.ExpandUrlAsync(WatchUrl("onbekend0001")));
        Assert.Equal("[youtube] onbekend0001: Video unavailable", error.Message);
        // Video unavailable is a permanent error, so this item leaves the queue instead of
        // failing.
        queue.Enqueue(WatchUrl("onbekend0001"), "video", null);
        Assert.True(await WaitFor(() => queue.Items.Count == 0));
    }

    [Fact]
    public async Task RejectedCookiesFileGivesTheDutchMessage()
    {
        // Tabs turned into spaces: the inspector still reads it, yt-dlp refuses it.
        var cookies = Path.Combine(Root, "spaces-cookies.txt");
        File.WriteAllText(cookies, ".youtube.com TRUE / TRUE 4102444800 SID abc\n");
        // Because the inspector accepts the file, --cookies is passed, and the failure comes from
        // yt-dlp's refusal, turned into the Dutch message.
        var queue = StartQueue(cookies: cookies);
        queue.Enqueue(WatchUrl("zee00000001"), "video", null);
        var item = queue.Items.Single();
        Assert.True(await WaitFor(() => item.Status == DownloadStatus.Mislukt));
        Assert.StartsWith("Het cookies-bestand wordt niet geaccepteerd", item.ErrorMessage);
    }

    [Fact]
    public async Task Http403IsRetriedAfterACountdownInTheStatus()
    {
        var marker = Path.Combine(Root, "403-" + Guid.NewGuid().ToString("N"));
        var original = File.ReadAllBytes(ToolPaths.YtDlp);
        // The script fails with a 403 on its first run and leaves the marker file; the retry finds
        // the marker and prints only a destination line, so it succeeds.
        WriteScript(ToolPaths.YtDlp, $"if [ ! -e '{marker}' ]; then touch '{marker}'; echo 'ERROR: unable to download video data: HTTP Error 403: Forbidden' >&2; exit 1; fi\necho '[download] Destination: /x/Titel.f137.mp4'");
        try
        {
            var queue = StartQueue();
            queue.Enqueue(WatchUrl("zee00000001"), "video", null);
            var item = queue.Items.Single();
            // The 9 s text appears only after one second of countdown, and the item stays Bezig
            // meanwhile.
            Assert.True(await WaitFor(() => item.ErrorMessage == "403-fout, nieuwe poging 1/3 over 9 s..."));
            Assert.Equal(DownloadStatus.Bezig, item.Status);
            Assert.True(await WaitFor(() => item.Status == DownloadStatus.Voltooid, 15));
            // The .f137 stream suffix is stripped from the destination name, and the countdown
            // message is cleared on the successful retry.
            Assert.Equal("Titel", item.Title);
            Assert.Null(item.ErrorMessage);
        }
        finally
        {
            File.WriteAllBytes(ToolPaths.YtDlp, original);
        }
    }

    [Fact]
    public void ArgumentsFollowTheFormatFolderAndCookies()
    {
        var cookies = Path.Combine(Root, "args-cookies.txt");
        var queue = new DownloadQueueService(new AppSettings { OutputDirectory = "/uit", MaxConcurrentDownloads = 40, CookiesFilePath = cookies });
        // 40 is clamped to 10, and the default 0 to 1.
        Assert.Equal(10, queue.MaxConcurrent);
        Assert.Equal(1, new DownloadQueueService(new AppSettings()).MaxConcurrent);

        var mp4 = queue.BuildArguments(new DownloadItem { Url = "u", Format = "mp4", PlaylistFolder = "zoek/lijst" });
        Assert.Equal(new[] { "--newline", "--ffmpeg-location", ToolPaths.ToolsDir, "--sleep-interval", "3", "-o", "/uit/zoek/lijst/%(title)s.%(ext)s",
            "-f", "bv*[vcodec^=avc1]+ba[ext=m4a]/b[ext=mp4]", "--merge-output-format", "mp4", "u" }, mp4);
        Assert.Contains("--audio-format", queue.BuildArguments(new DownloadItem { Url = "u", Format = "audio" }));

        File.WriteAllText(cookies, ".youtube.com\tTRUE\t/\tTRUE\t1000\tSID\tabc\n");
        // An expiry of 1000 seconds after the Unix epoch is long past, so no --cookies is
        // expected; with the far-future expiry below, the file is used.
        Assert.DoesNotContain("--cookies", queue.BuildArguments(new DownloadItem { Url = "u" }));
        File.WriteAllText(cookies, ".youtube.com\tTRUE\t/\tTRUE\t4102444800\tSID\tabc\n");
        var withCookies = queue.BuildArguments(new DownloadItem { Url = "u" });
        Assert.Equal(cookies, withCookies[withCookies.IndexOf("--cookies") + 1]);
    }

    [Fact]
    public void ErrorTextBecomesTheMatchingException()
    {
        // Each case gives ToException yt-dlp's output lines and exit code; certificate failures
        // and rejected cookie files map to their own exception types.
        var intercept = YtDlpRunner.ToException(new[] { "WARNING: x", "ERROR: [youtube] a: Unable to download webpage: <urlopen error [SSL: CERTIFICATE_VERIFY_FAILED] certificate verify failed>" }, 1);
        Assert.IsType<NetworkInterceptException>(intercept);
        Assert.IsType<CookiesFileException>(YtDlpRunner.ToException(new[] { "ERROR: 'c.txt' does not look like a Netscape format cookies file" }, 1));

        var plain = YtDlpRunner.ToException(new[] { "[debug] x", "ERROR: unable to download video data: HTTP Error 403: Forbidden" }, 1);
        Assert.Equal(typeof(Exception), plain.GetType());
        // Otherwise the ERROR line's text without its prefix becomes a plain Exception's message;
        // with no ERROR line a non-blank line is used, and with no output at all the exit code.
        Assert.Equal("unable to download video data: HTTP Error 403: Forbidden", plain.Message);
        Assert.Equal("Traceback: boom", YtDlpRunner.ToException(new[] { "Traceback: boom", " " }, 1).Message);
        Assert.Equal("yt-dlp stopte met code 2", YtDlpRunner.ToException(Array.Empty<string>(), 2).Message);
    }
}
