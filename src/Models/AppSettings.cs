namespace YtDlpQueueDesktop.Models;

/// <summary>
/// The user's settings, kept by SettingsStore.
/// </summary>
public class AppSettings
{
    public string OutputDirectory { get; set; } = "";

    public int MaxConcurrentDownloads { get; set; }

    public string CookiesFilePath { get; set; } = "";
}
