/*
 * Holds the download queue and runs it. Enqueue and Retry put items in Wachtend and release _wake.
 * Each worker started by Start claims the first waiting item under _lock, marks it Bezig and hands
 * it to DownloadAsync, which parses yt-dlp's output into progress and title. DownloadAsync then
 * settles the item as Voltooid, Mislukt or Geannuleerd, or drops it. Cancel, Remove and Shutdown
 * stop a running download through its token in _running. OnChange fires after each change, on
 * whichever thread made it.
 */
using System.Text.RegularExpressions;
using YtDlpQueueDesktop.Models;

namespace YtDlpQueueDesktop.Services;

/// <summary>
/// The download queue: parallel workers take waiting items in order and run yt-dlp for each.
/// </summary>
public class DownloadQueueService
{
    /// <summary>
    /// attempt &lt;= 3 lets the first three 403 failures wait and run again, so a download runs at
    /// most four times before a fourth 403 marks it Mislukt.
    /// </summary>
    private const int Max403Retries = 3;
    private const int RetryCountdownSeconds = 10;
    private static readonly TimeSpan CompletedLinger = TimeSpan.FromSeconds(10);

    private static readonly Regex ProgressLine = new(@"^\[download\]\s+(\d+(?:\.\d+)?)%(?:.*?\bat\s+(\S+))?(?:.*?\bETA\s+(\S+))?");
    private static readonly Regex DestinationLine = new(@"^\[download\] Destination: (.+)$");
    /// <summary>
    /// Matched case-insensitively anywhere in the error message; an item with such an error leaves
    /// the queue instead of showing as failed.
    /// </summary>
    private static readonly string[] PermanentErrors = { "Private video", "Video unavailable", "has been removed", "copyright" };

    private readonly object _lock = new();
    private readonly List<DownloadItem> _items = new();
    private readonly Dictionary<Guid, CancellationTokenSource> _running = new();
    /// <summary>
    /// Starts at zero and gets one release per Enqueue or Retry; an idle worker waits on it, and a
    /// release no worker needed only costs one extra empty scan.
    /// </summary>
    private readonly SemaphoreSlim _wake = new(0);
    private readonly CancellationTokenSource _shutdown = new();
    private readonly YtDlpRunner _runner = new();
    private AppSettings _settings;

    public DownloadQueueService(AppSettings settings)
    {
        _settings = settings;
        // Clamped to 1..10: the default 0 gives one worker, and 40 gives ten.
        MaxConcurrent = Math.Clamp(settings.MaxConcurrentDownloads, 1, 10);
    }

    public event Action? OnChange;

    /// <summary>
    /// The number of workers, fixed at construction.
    /// </summary>
    public int MaxConcurrent { get; }

    public int ActiveCount
    {
        get { lock (_lock) return _items.Count(i => i.Status == DownloadStatus.Bezig); }
    }

    public IReadOnlyList<DownloadItem> Items
    {
        // A copy of the list taken under the lock, so callers can enumerate it while workers
        // change the queue; the items are the same objects, and their status keeps changing.
        get { lock (_lock) return _items.ToList(); }
    }

    public void Start()
    {
        // Each call starts another MaxConcurrent workers, so it belongs once, after construction.
        for (var i = 0; i < MaxConcurrent; i++)
            _ = Task.Run(WorkerAsync);
    }

    /// <summary>
    /// Stops the workers and ends running downloads.
    /// </summary>
    public void Shutdown() => _shutdown.Cancel();

    /// <summary>
    /// The output folder and cookies apply to downloads that start after this; the worker count
    /// does not change.
    /// </summary>
    public void UpdateSettings(AppSettings settings) => _settings = settings;

    public Task<ExpandResult> ExpandUrlAsync(string url) => _runner.ExpandAsync(url);

    public void Enqueue(string url, string format, string? playlistFolder)
    {
        lock (_lock) _items.Add(new DownloadItem { Url = url, Format = format, PlaylistFolder = playlistFolder });
        _wake.Release();
        Changed();
    }

    public void Cancel(Guid id)
    {
        lock (_lock)
        {
            var item = _items.FirstOrDefault(i => i.Id == id);
            // A waiting item is cancelled on the spot; a running one is cancelled through its
            // token, and DownloadAsync then sets Geannuleerd.
            if (item?.Status == DownloadStatus.Wachtend) item.Status = DownloadStatus.Geannuleerd;
            if (_running.TryGetValue(id, out var cts)) cts.Cancel();
        }
        Changed();
    }

    public void Retry(Guid id)
    {
        lock (_lock)
        {
            var item = _items.FirstOrDefault(i => i.Id == id);
            // Only failed or cancelled items go back to Wachtend, with their old error and
            // progress cleared so the grid starts fresh.
            if (item is null || (item.Status != DownloadStatus.Mislukt && item.Status != DownloadStatus.Geannuleerd)) return;
            item.Status = DownloadStatus.Wachtend;
            item.ErrorMessage = item.Speed = item.Eta = null;
            item.ProgressPercent = null;
        }
        _wake.Release();
        Changed();
    }

    public void Remove(Guid id)
    {
        lock (_lock)
        {
            _items.RemoveAll(i => i.Id == id);
            // The item leaves the list at once; a running download is still stopped through its
            // token.
            if (_running.TryGetValue(id, out var cts)) cts.Cancel();
        }
        Changed();
    }

    private void Changed() => OnChange?.Invoke();

    private async Task WorkerAsync()
    {
        while (!_shutdown.IsCancellationRequested)
        {
            DownloadItem? item;
            CancellationTokenSource? cts = null;
            lock (_lock)
            {
                // The claim happens under the lock by switching to Bezig, so two workers never
                // take the same item; the first waiting item in list order goes first.
                item = _items.FirstOrDefault(i => i.Status == DownloadStatus.Wachtend);
                if (item is not null)
                {
                    item.Status = DownloadStatus.Bezig;
                    cts = CancellationTokenSource.CreateLinkedTokenSource(_shutdown.Token);
                    _running[item.Id] = cts;
                }
            }

            if (item is null)
            {
                try { await _wake.WaitAsync(_shutdown.Token); }
                catch (OperationCanceledException) { return; }
                continue;
            }

            Changed();
            await DownloadAsync(item, cts!.Token);
            // Removed from _running under the lock before Dispose, so Cancel and Remove, which
            // look it up under the same lock, never reach a disposed source.
            lock (_lock) _running.Remove(item.Id);
            cts.Dispose();
            Changed();
        }
    }

    private async Task DownloadAsync(DownloadItem item, CancellationToken token)
    {
        for (var attempt = 1; ; attempt++)
        {
            try
            {
                await _runner.RunAsync(BuildArguments(item), line => ReadLine(item, line), token);
                item.Status = DownloadStatus.Voltooid;
                item.ProgressPercent = 100;
                item.Eta = null;
                _ = RemoveCompletedLaterAsync(item);
                return;
            }
            catch (OperationCanceledException)
            {
                item.Status = DownloadStatus.Geannuleerd;
                return;
            }
            catch (Exception ex) when (ex.Message.Contains("HTTP Error 403") && attempt <= Max403Retries)
            {
                // The item stays Bezig; the countdown shows in the status column.
                try
                {
                    // Ten messages one second apart, counting from 10 s down to 1 s; a cancel
                    // during the wait ends the item as Geannuleerd instead of retrying.
                    for (var s = RetryCountdownSeconds; s > 0; s--)
                    {
                        item.ErrorMessage = $"403-fout, nieuwe poging {attempt}/{Max403Retries} over {s} s...";
                        Changed();
                        await Task.Delay(1000, token);
                    }
                    item.ErrorMessage = null;
                }
                catch (OperationCanceledException)
                {
                    item.Status = DownloadStatus.Geannuleerd;
                    item.ErrorMessage = null;
                    return;
                }
            }
            catch (Exception ex) when (PermanentErrors.Any(p => ex.Message.Contains(p, StringComparison.OrdinalIgnoreCase)))
            {
                // Retrying cannot help, so the item leaves the queue.
                lock (_lock) _items.Remove(item);
                return;
            }
            catch (Exception ex)
            {
                item.Status = DownloadStatus.Mislukt;
                item.ErrorMessage = ex.Message;
                return;
            }
        }
    }

    private async Task RemoveCompletedLaterAsync(DownloadItem item)
    {
        // The item is removed only if it is still Voltooid ten seconds later; one already removed
        // by hand is simply not found.
        await Task.Delay(CompletedLinger);
        lock (_lock)
        {
            if (item.Status != DownloadStatus.Voltooid) return;
            _items.Remove(item);
        }
        Changed();
    }

    internal List<string> BuildArguments(DownloadItem item)
    {
        // _settings is read once, so a concurrent UpdateSettings cannot mix two settings objects
        // in one argument list.
        var settings = _settings;
        var folder = item.PlaylistFolder is null ? settings.OutputDirectory : Path.Combine(settings.OutputDirectory, item.PlaylistFolder);
        var arguments = new List<string>
        {
            "--newline",
            "--ffmpeg-location", ToolPaths.ToolsDir,
            // Een pauze tussen downloads beperkt rate limiting door YouTube.
            "--sleep-interval", "3",
            "-o", Path.Combine(folder, "%(title)s.%(ext)s"),
        };
        // Any format other than mp4 or audio, video included, takes the best video plus the best
        // audio, and falls back to the best single file.
        arguments.AddRange(item.Format switch
        {
            // H.264 video with m4a audio, merged into mp4.
            "mp4" => new[] { "-f", "bv*[vcodec^=avc1]+ba[ext=m4a]/b[ext=mp4]", "--merge-output-format", "mp4" },
            "audio" => new[] { "-f", "ba/b", "-x", "--audio-format", "mp3" },
            _ => new[] { "-f", "bv*+ba/b" },
        });
        // Cookies are passed only when CookieFileInspector judges the file usable; the URL always
        // comes last.
        if (CookieFileInspector.Inspect(settings.CookiesFilePath).IsUsable)
            arguments.AddRange(new[] { "--cookies", settings.CookiesFilePath });
        arguments.Add(item.Url);
        return arguments;
    }

    private void ReadLine(DownloadItem item, string line)
    {
        var progress = ProgressLine.Match(line);
        if (progress.Success)
        {
            // For [download]  42.9% of 10MiB at 1.2MiB/s ETA 00:05 this gives 42, 1.2MiB/s and
            // 00:05, since the cast truncates. A line without a speed keeps the previous speed;
            // one without an ETA clears it.
            item.ProgressPercent = (int)double.Parse(progress.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture);
            item.Speed = progress.Groups[2].Success ? progress.Groups[2].Value : item.Speed;
            item.Eta = progress.Groups[3].Success ? progress.Groups[3].Value : null;
        }
        else if (DestinationLine.Match(line) is { Success: true } destination)
        {
            // Separate video and audio streams are named Title.f137.mp4 before merging.
            item.Title = Regex.Replace(Path.GetFileNameWithoutExtension(destination.Groups[1].Value.Trim()), @"\.f\d+$", "");
        }
        else return;
        Changed();
    }
}
