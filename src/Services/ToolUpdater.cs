/*
 * Checks yt-dlp, ffmpeg and deno in the tools folder against their latest GitHub release and
 * installs a newer build. Each Check method runs the tool for its version text, reads the latest
 * release from the API, picks the Windows asset by file name, and returns both version numbers
 * with that asset's address. A caller passes that DownloadUrl to the matching Install method,
 * which overwrites the tool's exe. All requests share one static HttpClient.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Net.Http;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace YtDlpQueueDesktop.Services;

public class UpdateCheckResult
{
    public string CurrentVersion { get; init; } = "";

    public string LatestVersion { get; init; } = "";

    /// <summary>
    /// Plain text comparison after VersionNumber, so any difference counts as an update, not only a
    /// higher number.
    /// </summary>
    public bool IsUpdateAvailable => CurrentVersion != LatestVersion;

    /// <summary>
    /// The latest release's asset for Windows.
    /// </summary>
    public string DownloadUrl { get; init; } = "";
}

/// <summary>
/// Compares the tools in the tools folder with their latest GitHub release and installs a newer one.
/// </summary>
public static class ToolUpdater
{
    /// <summary>
    /// GitHub's API address; YTDLP_QUEUE_GITHUB_API points it elsewhere.
    /// </summary>
    private static string ApiBase => (Environment.GetEnvironmentVariable("YTDLP_QUEUE_GITHUB_API") ?? "https://api.github.com").TrimEnd('/');

    /// <summary>
    /// Timeout applies to each whole request, so a release download that takes longer than five
    /// minutes is cancelled.
    /// </summary>
    private static readonly HttpClient Http = CreateClient();

    public static Task<UpdateCheckResult> CheckYtDlpAsync() =>
        CheckAsync(ToolPaths.YtDlp, "--version", "yt-dlp/yt-dlp", name => name == "yt-dlp.exe");

    public static Task<UpdateCheckResult> CheckFfmpegAsync() =>
        CheckAsync(ToolPaths.Ffmpeg, "-version", "GyanD/codexffmpeg", name => name.EndsWith("essentials_build.zip", StringComparison.OrdinalIgnoreCase));

    public static Task<UpdateCheckResult> CheckDenoAsync() =>
        CheckAsync(ToolPaths.Deno, "--version", "denoland/deno", name => name == "deno-x86_64-pc-windows-msvc.zip");

    public static Task<string> InstallYtDlpAsync(string downloadUrl, string currentVersion) =>
        InstallAsync(downloadUrl, ToolPaths.YtDlp, fromZip: false);

    public static Task<string> InstallFfmpegAsync(string downloadUrl, string currentVersion) =>
        InstallAsync(downloadUrl, ToolPaths.Ffmpeg, fromZip: true);

    public static Task<string> InstallDenoAsync(string downloadUrl, string currentVersion) =>
        InstallAsync(downloadUrl, ToolPaths.Deno, fromZip: true);

    private static async Task<UpdateCheckResult> CheckAsync(string exePath, string versionArgument, string repository, Func<string, bool> isAsset)
    {
        // Starts the tool and waits for it before contacting GitHub, so a missing or broken exe
        // fails the check before any request is made.
        var current = VersionNumber(await RunToolAsync(exePath, versionArgument));

        using var document = JsonDocument.Parse(await Http.GetStringAsync($"{ApiBase}/repos/{repository}/releases/latest"));
        var release = document.RootElement;
        // FirstOrDefault on JsonElement yields a default element of kind Undefined, not null, when
        // no asset name matches; hence the ValueKind check below.
        var asset = release.GetProperty("assets").EnumerateArray()
            .FirstOrDefault(a => isAsset(a.GetProperty("name").GetString() ?? ""));
        if (asset.ValueKind != JsonValueKind.Object)
            throw new InvalidOperationException($"Geen Windows-download gevonden in de laatste release van {repository}.");

        return new UpdateCheckResult
        {
            CurrentVersion = current,
            LatestVersion = VersionNumber(release.GetProperty("tag_name").GetString() ?? ""),
            DownloadUrl = asset.GetProperty("browser_download_url").GetString() ?? "",
        };
    }

    /// <summary>
    /// The first dotted number in a version text: "ffmpeg version 7.1.1-essentials_build" and
    /// the tag "v7.1.1" both give 7.1.1.
    /// </summary>
    internal static string VersionNumber(string text)
    {
        // Needs at least one dot, so "deno 2.0.0 (test)" gives 2.0.0; text without a dotted
        // number, such as "2024", comes back trimmed as it is.
        var match = Regex.Match(text, @"\d+(\.\d+)+");
        return match.Success ? match.Value : text.Trim();
    }

    private static async Task<string> RunToolAsync(string exePath, string argument)
    {
        using var process = Process.Start(new ProcessStartInfo(exePath, argument)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardOutput = true,
        })!;
        // Reading all output before WaitForExit keeps the tool from blocking on a full output
        // pipe.
        var output = await process.StandardOutput.ReadToEndAsync();
        process.WaitForExit();
        return output;
    }

    /// <summary>
    /// Downloads the asset and writes the exe over the old file in place; from a zip, the entry
    /// with the exe's name. Gives the exe's path.
    /// </summary>
    private static async Task<string> InstallAsync(string downloadUrl, string exePath, bool fromZip)
    {
        var data = await Http.GetByteArrayAsync(downloadUrl);
        using var zip = fromZip ? new ZipArchive(new MemoryStream(data)) : null;
        // Matches on the entry's file name alone, ignoring its folder inside the zip,
        // case-insensitively; the first such entry wins.
        var entry = zip?.Entries.FirstOrDefault(e => e.Name.Equals(Path.GetFileName(exePath), StringComparison.OrdinalIgnoreCase));
        if (zip is not null && entry is null)
            throw new InvalidOperationException($"{Path.GetFileName(exePath)} ontbreekt in de download.");

        // Without a zip the downloaded bytes themselves are the exe.
        using var source = entry?.Open() ?? new MemoryStream(data);
        // FileMode.Create truncates the existing exe, so a failed copy leaves a partial file.
        using var target = new FileStream(exePath, FileMode.Create);
        await source.CopyToAsync(target);
        return exePath;
    }

    private static HttpClient CreateClient()
    {
        // The fixed User-Agent is set on the shared client, so every API and asset request carries
        // it.
        var client = new HttpClient { Timeout = TimeSpan.FromMinutes(5) };
        // GitHub's API refuses requests without a User-Agent.
        client.DefaultRequestHeaders.UserAgent.ParseAdd("YtDlpQueueDesktop/" + AppVersion.Version);
        return client;
    }
}
