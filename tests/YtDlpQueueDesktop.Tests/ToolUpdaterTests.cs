/*
 * Runs the tool updater against a local HTTP server started from a Python script. The script
 * serves a folder tree of release tags, and the API environment variable points the updater at it.
 * The deno test builds two tags, one with a zip whose deno.exe is a shell script, then checks,
 * installs and runs the installed copy. Afterwards it restores the unreachable API address and the
 * original deno script, so later tests again see version 2.0.0 and failing checks.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Net.Http;
using System.Net.Sockets;
using YtDlpQueueDesktop.Services;
using static YtDlpQueueDesktop.Tests.TestEnvironment;

namespace YtDlpQueueDesktop.Tests;

public class ToolUpdaterTests
{
    [Fact]
    public async Task NewerDenoReleaseIsInstalledAndRunsAsThatVersion()
    {
        var releases = Path.Combine(Root, "releases");
        var tag = Path.Combine(releases, "denoland", "deno", "v2.1.0");
        Directory.CreateDirectory(tag);
        Directory.CreateDirectory(Path.Combine(releases, "denoland", "deno", "v1.9.0"));
        // Only the Windows zip holds a runnable deno.exe; the empty macOS asset must not be
        // picked, as the EndsWith check below requires.
        using (var zip = ZipFile.Open(Path.Combine(tag, "deno-x86_64-pc-windows-msvc.zip"), ZipArchiveMode.Create))
        using (var writer = new StreamWriter(zip.CreateEntry("deno.exe").Open()))
            writer.Write("#!/bin/sh\necho 'deno 2.1.0 (stable)'\n");
        File.WriteAllText(Path.Combine(tag, "deno-x86_64-apple-darwin.zip"), "");

        // Binding to port 0 gets a free port from the OS, which is released for the Python server
        // to take.
        var listener = new TcpListener(System.Net.IPAddress.Loopback, 0);
        listener.Start();
        var port = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        using var server = Process.Start("python3", $"\"{RepoDir}/stubs/releases/releases.py\" \"{releases}\" {port}")!;
        Environment.SetEnvironmentVariable("YTDLP_QUEUE_GITHUB_API", $"http://127.0.0.1:{port}/");
        try
        {
            UpdateCheckResult? check = null;
            // The server needs time to start; each refused connection waits 100 ms, for up to 50
            // tries.
            for (var i = 0; i < 50 && check is null; i++)
            {
                try { check = await ToolUpdater.CheckDenoAsync(); }
                catch (HttpRequestException) { await Task.Delay(100); }
            }
            Assert.NotNull(check);
            // The current version comes from the tools-folder deno script ("deno 2.0.0 (test)");
            // the latest is v2.1.0, the higher of the two tags.
            Assert.Equal(("2.0.0", "2.1.0", true), (check!.CurrentVersion, check.LatestVersion, check.IsUpdateAvailable));
            Assert.EndsWith("/v2.1.0/deno-x86_64-pc-windows-msvc.zip", check.DownloadUrl);

            Assert.Equal(ToolPaths.Deno, await ToolUpdater.InstallDenoAsync(check.DownloadUrl, check.CurrentVersion));
            Assert.Equal("deno 2.1.0 (stable)\n", Run(ToolPaths.Deno, "--version"));
            Assert.False((await ToolUpdater.CheckDenoAsync()).IsUpdateAvailable);

            // A deno zip is no ffmpeg package, so installing it must throw and leave the existing
            // ffmpeg binary in place.
            await Assert.ThrowsAsync<InvalidOperationException>(() => ToolUpdater.InstallFfmpegAsync(check.DownloadUrl, "1"));
            Assert.True(File.Exists(ToolPaths.Ffmpeg) && new FileInfo(ToolPaths.Ffmpeg).Length > 1000);
        }
        finally
        {
            server.Kill();
            Environment.SetEnvironmentVariable("YTDLP_QUEUE_GITHUB_API", "http://127.0.0.1:9");
            WriteScript(ToolPaths.Deno, "echo 'deno 2.0.0 (test)'");
        }
        // Port 9 has no listener, so the yt-dlp check fails with HttpRequestException.
        await Assert.ThrowsAsync<HttpRequestException>(() => ToolUpdater.CheckYtDlpAsync());
    }

    [Fact]
    public void VersionNumberIsTheFirstDottedNumber()
    {
        // Takes the first dotted number: "7.1.1" out of the ffmpeg banner, "2.3.5" after a leading
        // "v", and "2025.06.09" without its newline; with no number, the trimmed text "nightly"
        // comes back.
        Assert.Equal("7.1.1", ToolUpdater.VersionNumber("ffmpeg version 7.1.1-essentials_build-www.gyan.dev Copyright (c) 2000-2025"));
        Assert.Equal("2.3.5", ToolUpdater.VersionNumber("v2.3.5"));
        Assert.Equal("2025.06.09", ToolUpdater.VersionNumber("2025.06.09\n"));
        Assert.Equal("nightly", ToolUpdater.VersionNumber(" nightly\n"));
    }
}
