/*
 * Covers the login window's cookie export, the certificate that feeds the embedded browser, and
 * the settings file. Login tests first place or remove a Cookies.txt in the app's WebView2 profile
 * folder. They then run the form modally through ShowAndClick, waiting until a WebView2 has
 * finished creating its CoreWebView2. Certificate tests generate certificates with openssl and
 * compare the code's output against openssl's own results. The settings test writes, reads and
 * corrupts settings.json directly.
 */
using System.Security.Cryptography.X509Certificates;
using Microsoft.Web.WebView2.WinForms;
using YtDlpQueueDesktop.Models;
using YtDlpQueueDesktop.Services;
using static YtDlpQueueDesktop.Tests.TestEnvironment;

namespace YtDlpQueueDesktop.Tests;

public class LoginAndSettingsTests
{
    /// <summary>
    /// The profile folder the login form's browser uses; the tests put the exported Cookies.txt
    /// here.
    /// </summary>
    private static readonly string Profile = Path.Combine(ToolPaths.AppDataDir, "WebView2Profile");

    public LoginAndSettingsTests()
    {
        UseFormsContext();
        Directory.CreateDirectory(Profile);
    }

    private static Func<bool> BrowserReady(Form form) =>
        () => All(form).OfType<WebView2>().Any(w => w.CoreWebView2 is not null);

    [Fact]
    public void SavedCookiesHoldOnlyYoutubeAndGoogle()
    {
        // One cookie each for youtube.com, accounts.google.com and example.org; only the first two
        // should survive the save.
        File.WriteAllText(Path.Combine(Profile, "Cookies.txt"),
            ".youtube.com\tTRUE\t/\tTRUE\t4102444800\tSID\tyt\n" +
            "accounts.google.com\tFALSE\t/a\tFALSE\t0\tLSID\tgo\n" +
            ".example.org\tTRUE\t/\tFALSE\t4102444800\tX\tex\n");
        using var form = new YoutubeLoginForm();
        Assert.Equal(DialogResult.OK, ShowAndClick(form, "Cookies opslaan", BrowserReady(form)));

        Assert.Equal(ToolPaths.CookiesPath, form.SavedCookiesPath);
        // Header and comment lines that the save may add are dropped before comparing.
        var lines = File.ReadAllLines(ToolPaths.CookiesPath).Where(l => l.Length > 0 && !l.StartsWith("#"));
        Assert.Equal(new[] { ".youtube.com\tTRUE\t/\tTRUE\t4102444800\tSID\tyt", "accounts.google.com\tFALSE\t/a\tFALSE\t0\tLSID\tgo" }, lines);
        Assert.True(CookieFileInspector.Inspect(ToolPaths.CookiesPath).IsUsable);
        File.Delete(ToolPaths.CookiesPath);
    }

    [Fact]
    public void EmptyProfileWarnsAndStaysOpen()
    {
        File.Delete(Path.Combine(Profile, "Cookies.txt"));
        using var form = new YoutubeLoginForm();
        var warned = false;
        // Polls for the warning box by its title and closes it; on a later tick, once it has been
        // seen, closes the login form so ShowDialog returns a result other than OK.
        using var closer = new System.Windows.Forms.Timer { Interval = 50 };
        closer.Tick += (_, _) =>
        {
            var box = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Text == "Geen cookies gevonden");
            if (box is not null) { warned = true; box.Close(); }
            else if (warned) form.Close();
        };
        closer.Start();
        Assert.NotEqual(DialogResult.OK, ShowAndClick(form, "Cookies opslaan", BrowserReady(form)));
        Assert.True(warned);
        // A failed export must not create the cookie file.
        Assert.False(File.Exists(ToolPaths.CookiesPath));
    }

    [Fact]
    public void ZscalerCertificateReachesTheBrowserAsItsSpkiHash()
    {
        var key = Path.Combine(Root, "key.pem");
        Run("openssl", $"req -x509 -newkey rsa:2048 -nodes -keyout \"{key}\" -out \"{ToolPaths.ZscalerCertPath}\" -days 2 -subj /CN=Zscaler-Root-CA");
        // The expected value is the base64 SHA-256 of the certificate's DER public key, the form
        // the browser's SPKI ignore list takes.
        var expected = Run("sh", $"-c \"openssl x509 -in '{ToolPaths.ZscalerCertPath}' -pubkey -noout | openssl pkey -pubin -outform der | openssl dgst -sha256 -binary | base64\"").Trim();
        try
        {
            using var form = new YoutubeLoginForm();
            var page = "";
            // With no button, the form is just closed once the browser is ready; each tick
            // snapshots all control text, so the last one before closing is kept.
            ShowAndClick(form, null, () =>
            {
                page = string.Join("\n", All(form).Select(c => c.Text));
                return BrowserReady(form)();
            });
            // Some control shows the start URL, a blank line, then the browser argument carrying
            // that hash.
            Assert.Contains("https://www.youtube.com\n\n--ignore-certificate-errors-spki-list=" + expected, page);
        }
        finally
        {
            File.Delete(ToolPaths.ZscalerCertPath);
        }
    }

    [Fact]
    public void TrustedZscalerRootIsWrittenAsPemAtStart()
    {
        var pem = Path.Combine(Root, "zscaler-test.pem");
        Run("openssl", $"req -x509 -newkey rsa:2048 -nodes -keyout \"{Path.Combine(Root, "key.pem")}\" -out \"{pem}\" -days 2 -subj /CN=Zscaler-Test-Root");
        using var cert = new X509Certificate2(pem);
        // Needs write access to the machine root store; the certificate is removed again in
        // finally.
        using var store = new X509Store(StoreName.Root, StoreLocation.LocalMachine);
        store.Open(OpenFlags.ReadWrite);
        store.Add(cert);
        try
        {
            File.Delete(ToolPaths.ZscalerCertPath);
            // With the certificate file deleted, it must be found in the root store and written
            // out; PEM holds the DER bytes as base64.
            ZscalerCertInstaller.EnsureInstalled();
            Assert.Contains(Convert.ToBase64String(cert.RawData), File.ReadAllText(ToolPaths.ZscalerCertPath));
        }
        finally
        {
            store.Remove(cert);
            File.Delete(ToolPaths.ZscalerCertPath);
        }
    }

    [Fact]
    public void SettingsFileRoundTripsAndFallsBackToDefaults()
    {
        var file = Path.Combine(ToolPaths.AppDataDir, "settings.json");
        File.Delete(file);
        var defaults = SettingsStore.Load();
        // The default output folder is Downloads under the user profile.
        Assert.Equal(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads"), defaults.OutputDirectory);
        Assert.InRange(defaults.MaxConcurrentDownloads, 1, 10);
        Assert.Equal(ToolPaths.CookiesPath, defaults.CookiesFilePath);

        // The apostrophe checks that the path survives JSON escaping.
        SettingsStore.Save(new AppSettings { OutputDirectory = "/video's", MaxConcurrentDownloads = 4, CookiesFilePath = "c.txt" });
        var loaded = SettingsStore.Load();
        Assert.Equal(("/video's", 4, "c.txt"), (loaded.OutputDirectory, loaded.MaxConcurrentDownloads, loaded.CookiesFilePath));

        // Malformed JSON falls back to defaults rather than throwing.
        File.WriteAllText(file, "{ kapot");
        Assert.Equal(defaults.OutputDirectory, SettingsStore.Load().OutputDirectory);
    }
}
