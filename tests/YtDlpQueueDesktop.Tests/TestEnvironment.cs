using System.Diagnostics;
using System.Runtime.CompilerServices;

// Forms and the tools folder are shared, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace YtDlpQueueDesktop.Tests;

/// <summary>
/// Sets up, before any program code runs: a private AppData folder, a stand-in YouTube site and
/// the tools folder beside the test assembly (the yt-dlp stand-in, Debian's ffmpeg and a small
/// deno script).
/// </summary>
internal static class TestEnvironment
{
    public static string Root = "";
    public static string Site = "";
    public static string RepoDir = "";

    [ModuleInitializer]
    public static void Initialize()
    {
        Root = Path.Combine(Path.GetTempPath(), "ytdlpqueue-tests-" + Guid.NewGuid().ToString("N"));
        Site = Path.Combine(Root, "site");
        Directory.CreateDirectory(Site);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Root, "data"));
        Environment.SetEnvironmentVariable("YTDLP_STUB_SITE", Site);
        // Nothing listens there: update checks fail at once unless a test starts the releases stand-in.
        Environment.SetEnvironmentVariable("YTDLP_QUEUE_GITHUB_API", "http://127.0.0.1:9");

        RepoDir = AppContext.BaseDirectory;
        while (!Directory.Exists(Path.Combine(RepoDir, "stubs"))) RepoDir = Path.GetDirectoryName(RepoDir.TrimEnd('/'))!;

        Run("ffmpeg", $"-loglevel error -y -f lavfi -i testsrc=size=160x90:rate=10:duration=2 -f lavfi -i sine=duration=2 -c:v libx264 -pix_fmt yuv420p -c:a aac -shortest \"{Site}/v.mp4\"");
        using (var bitmap = new Bitmap(32, 18)) bitmap.Save(Path.Combine(Site, "t.png"));
        File.WriteAllText(Path.Combine(Site, "index.json"), """
            {"videos": [
              {"id": "kat00000001", "title": "Kat speelt piano", "channel": "Dieren", "duration": 75, "file": "v.mp4", "thumbnail": "t.png"},
              {"id": "kat00000002", "title": "Hond en kat", "channel": "Dieren", "duration": 3725, "file": "v.mp4"},
              {"id": "zee00000001", "title": "Zee", "channel": "Natuur", "duration": 2, "file": "v.mp4"}],
             "playlists": [{"id": "PLkat", "title": "Katten: de mooiste", "videos": ["kat00000001", "kat00000002", "weg00000000"]}]}
            """);

        var tools = Path.Combine(AppContext.BaseDirectory, "tools");
        Directory.CreateDirectory(tools);
        File.Copy(Path.Combine(RepoDir, "stubs", "yt-dlp", "yt-dlp.py"), Path.Combine(tools, "yt-dlp.exe"), true);
        File.Copy(Run("which", "ffmpeg").Trim(), Path.Combine(tools, "ffmpeg.exe"), true);
        WriteScript(Path.Combine(tools, "deno.exe"), "echo 'deno 2.0.0 (test)'");
        Run("chmod", $"+x \"{tools}/yt-dlp.exe\"");
    }

    public static void WriteScript(string path, string body)
    {
        File.WriteAllText(path, "#!/bin/sh\n" + body + "\n");
        Run("chmod", $"+x \"{path}\"");
    }

    public static string Run(string file, string arguments)
    {
        using var process = Process.Start(new ProcessStartInfo(file, arguments) { UseShellExecute = false, RedirectStandardOutput = true })!;
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        if (process.ExitCode != 0) throw new InvalidOperationException($"{file} {arguments} gave {process.ExitCode}");
        return output;
    }

    public static string WatchUrl(string id) => "https://www.youtube.com/watch?v=" + id;

    /// <summary>
    /// Runs the message loop until the condition holds; false after the timeout.
    /// </summary>
    public static bool PumpUntil(Func<bool> condition, int seconds = 30)
    {
        var end = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition())
        {
            if (DateTime.UtcNow > end) return false;
            Application.DoEvents();
            Thread.Sleep(20);
        }
        return true;
    }

    /// <summary>
    /// Shows the form modally and, once ready holds, clicks the button with that text (closes the
    /// form for null); after 30 seconds the form is closed.
    /// </summary>
    public static DialogResult ShowAndClick(Form form, string? buttonText, Func<bool>? ready = null)
    {
        var end = DateTime.UtcNow.AddSeconds(30);
        using var timer = new System.Windows.Forms.Timer { Interval = 50 };
        timer.Tick += (_, _) =>
        {
            if (DateTime.UtcNow > end) { timer.Stop(); form.Close(); return; }
            if (ready is not null && !ready()) return;
            timer.Stop();
            if (buttonText is null) form.Close();
            else All(form).OfType<Button>().First(b => b.Text == buttonText).PerformClick();
        };
        timer.Start();
        return form.ShowDialog();
    }

    /// <summary>
    /// Mono's WindowsFormsSynchronizationContext posts through one control, made on the first thread
    /// that used it, and xunit may run a later test on another thread after an async test. So a test
    /// posts through a control of its own thread, and new controls don't put Mono's context back.
    /// </summary>
    public static void UseFormsContext()
    {
        WindowsFormsSynchronizationContext.AutoInstall = false;
        SynchronizationContext.SetSynchronizationContext(new ThreadFormsContext());
    }

    private sealed class ThreadFormsContext : SynchronizationContext
    {
        private readonly Control _control = new();

        public ThreadFormsContext() => _control.CreateControl();

        public override void Post(SendOrPostCallback d, object? state) => _control.BeginInvoke(d, new[] { state });

        public override void Send(SendOrPostCallback d, object? state) => _control.Invoke(d, new[] { state });
    }

    public static IEnumerable<Control> All(Control parent) =>
        parent.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(All(c)));
}
