using System.Text.Json;
using YtDlpQueueDesktop.Models;

namespace YtDlpQueueDesktop.Services;

/// <summary>
/// Keeps the settings as settings.json in the app's AppData folder.
/// </summary>
public static class SettingsStore
{
    private static string FilePath => Path.Combine(ToolPaths.AppDataDir, "settings.json");

    /// <summary>
    /// A missing or unreadable file gives the defaults.
    /// </summary>
    public static AppSettings Load()
    {
        try
        {
            return JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(FilePath)) ?? Defaults();
        }
        catch
        {
            return Defaults();
        }
    }

    public static void Save(AppSettings settings)
    {
        Directory.CreateDirectory(ToolPaths.AppDataDir);
        File.WriteAllText(FilePath, JsonSerializer.Serialize(settings, new JsonSerializerOptions { WriteIndented = true }));
    }

    private static AppSettings Defaults() => new()
    {
        OutputDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads"),
        MaxConcurrentDownloads = 2,
        CookiesFilePath = ToolPaths.CookiesPath,
    };
}
