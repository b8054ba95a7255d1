/*
 * Holds the app's file locations. The three executables live in a tools folder beside the
 * application, while the cookie file and the certificate file live in a per-user local app data
 * folder.
 */
namespace YtDlpQueueDesktop;

public static class ToolPaths
{
    public static readonly string BaseDir = AppContext.BaseDirectory;

    public static readonly string ToolsDir = Path.Combine(BaseDir, "tools");

    public static readonly string AppDataDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TorviZa", "yt-dlp Queue");

    /// <summary>
    /// EnsureToolsDir doesn't create this folder; code that writes here, such as the certificate
    /// export, creates it itself.
    /// </summary>
    public static readonly string CookiesPath = Path.Combine(AppDataDir, "tools", "cookies.txt");
    public static readonly string ZscalerCertPath = Path.Combine(AppDataDir, "tools", "zscaler-ca.pem");

    // executables
    public static string YtDlp => Path.Combine(ToolsDir, "yt-dlp.exe");

    public static string Ffmpeg => Path.Combine(ToolsDir, "ffmpeg.exe");

    public static string Deno => Path.Combine(ToolsDir, "deno.exe");

    public static void EnsureToolsDir()
    {
        if (!Directory.Exists(ToolsDir)) Directory.CreateDirectory(ToolsDir);
    }

    /// <summary>
    /// Lists missing executables in fixed order; if only ffmpeg.exe is absent, the result is
    /// (false, ["ffmpeg.exe"]).
    /// </summary>
    public static (bool Ok, string[] Missing) Check()
    {
        var missing = new[]
        {
            (Name: "yt-dlp.exe", Path: YtDlp), (Name: "ffmpeg.exe", Path: Ffmpeg), (Name: "deno.exe", Path: Deno)
        }.Where(c => !File.Exists(c.Path)).Select(c => c.Name).ToArray();
        return (missing.Length == 0, missing);
    }
}
