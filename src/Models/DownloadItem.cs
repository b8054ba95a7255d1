namespace YtDlpQueueDesktop.Models;

/// <summary>
/// One queued download as the grid shows it.
/// </summary>
public class DownloadItem
{
    public Guid Id { get; } = Guid.NewGuid();

    public string Url { get; init; } = "";

    /// <summary>
    /// "video", "mp4" or "audio".
    /// </summary>
    public string Format { get; init; } = "video";

    /// <summary>
    /// Subfolder of the output folder the item was queued with, or null.
    /// </summary>
    public string? PlaylistFolder { get; init; }

    public string? Title { get; set; }

    public DownloadStatus Status { get; set; } = DownloadStatus.Wachtend;

    public string? ErrorMessage { get; set; }

    public int? ProgressPercent { get; set; }

    public string? Speed { get; set; }

    public string? Eta { get; set; }
}
