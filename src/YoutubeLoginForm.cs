using Microsoft.Web.WebView2.Core;
using System.IO.Compression;
using System.Net.Http;
using System.Runtime.InteropServices;

namespace YtDlpQueueDesktop;

/// <summary>
/// Ingebouwde browser (WebView2) voor YouTube-login.
///
/// Leest via de officiële CookieManager API alle cookies met domein youtube.com/google.com uit het
/// WebView2-profiel en schrijft die naar cookies.txt (Netscape formaat) die yt-dlp begrijpt.
/// Werkt zonder Chrome/Firefox/Edge op schijf, ongeacht de browser-versie of de versnellingsopties.
/// </summary>
public class YoutubeLoginForm : Form
{
    /// <summary>
    /// Fixed download link for the WebView2 bootstrapper; it is fetched only after the user agrees
    /// in HandleWebView2MissingAsync.
    /// </summary>
    private const string WebView2InstallerUrl = "https://go.microsoft.com/fwlink/p/?LinkId=2124703";

    /// <summary>
    /// Created in InitializeWebViewAsync rather than the constructor, so a missing runtime fails
    /// inside the Load handler, where it can be caught and offered for install.
    /// </summary>
    private Microsoft.Web.WebView2.WinForms.WebView2? _webView;
    private readonly Button _saveButton;
    private readonly Label _statusLabel;
    /// <summary>
    /// One shared client for all instances. The 30-second timeout caps the bootstrapper download,
    /// and a timeout ends up in the install catch block.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };

    /// <summary>
    /// Set only after a cookie file has been written successfully. It stays null when the form
    /// closes with Cancel.
    /// </summary>
    public string? SavedCookiesPath { get; private set; }

    public YoutubeLoginForm()
    {
        Text = "Inloggen bij YouTube";
        Icon = UiIcons.Youtube;
        ShowIcon = true;
        ClientSize = new Size(900, 700);
        StartPosition = FormStartPosition.CenterParent;
        AutoScaleMode = AutoScaleMode.Dpi;

        var topPanel = new Panel { Dock = DockStyle.Top, Height = 40, Padding = new Padding(8) };

        _statusLabel = new Label
        {
            Text = "Log hieronder in bij je Google-account. Klik daarna op \"Cookies opslaan\".",
            AutoSize = true,
            Anchor = AnchorStyles.Left,
            Location = new Point(8, 12),
        };

        _saveButton = new Button
        {
            Text = "Cookies opslaan",
            Anchor = AnchorStyles.Right,
            Width = 140,
            Location = new Point(topPanel.ClientSize.Width - 148, 6),
        };
        // The async lambda is awaited, so exceptions inside SaveCookiesAsync reach its own catch
        // block instead of being lost.
        _saveButton.Click += async (_, _) => await SaveCookiesAsync();
        // The button is repositioned on every resize so it keeps an 8-pixel right margin. The
        // initial Location is computed before the panel has its final width.
        topPanel.Resize += (_, _) => _saveButton.Location = new Point(topPanel.ClientSize.Width - _saveButton.Width - 8, 6);

        topPanel.Controls.Add(_statusLabel);
        topPanel.Controls.Add(_saveButton);
        Controls.Add(topPanel);

        // Initialization waits until Load so that MessageBox owners and Close() act on a form that
        // is already shown.
        Load += async (_, _) => await InitializeWebViewAsync();
    }

    private async Task InitializeWebViewAsync()
    {
        try
        {
            _webView = new Microsoft.Web.WebView2.WinForms.WebView2 { Dock = DockStyle.Fill };
            Controls.Add(_webView);
            // The browser is brought in front of the docked top panel so that Fill takes the
            // remaining space and leaves the 40-pixel bar visible.
            _webView.BringToFront();

            // Uses a fixed per-user profile folder, so the login session survives between openings
            // of this form and cookies can be read back later.
            string userDataFolder = Path.Combine(ToolPaths.AppDataDir, "WebView2Profile");
            Directory.CreateDirectory(userDataFolder);

            // Configure WebView2 to trust the Zscaler root CA without the Windows Trust Store
            var envOptions = new CoreWebView2EnvironmentOptions();
            // The extra browser argument is set only when the certificate file exists. Otherwise
            // the default options are used.
            if (File.Exists(ToolPaths.ZscalerCertPath))
            {
                envOptions.AdditionalBrowserArguments =
                    "--ignore-certificate-errors-spki-list=" + GetCertificateSpki(ToolPaths.ZscalerCertPath);
            }

            // The environment must be created with this folder and these options before
            // EnsureCoreWebView2Async. Options cannot be changed once the core is initialized.
            var env = await CoreWebView2Environment.CreateAsync(null, userDataFolder, envOptions);
            await _webView.EnsureCoreWebView2Async(env);
            _webView.CoreWebView2.Navigate("https://www.youtube.com");
        }
        catch (Exception ex) when (ex.Message.Contains("Dll was not found", StringComparison.OrdinalIgnoreCase)
            || ex.Message.Contains("WebView2", StringComparison.OrdinalIgnoreCase)
            || ex is COMException)
        {
            // A missing runtime is recognized by the message text or a COMException. Any other
            // failure falls through to the generic handler below.
            await HandleWebView2MissingAsync();
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, $"Kan de ingebouwde browser niet starten:\n\n{ex.Message}",
                "Fout bij starten", MessageBoxButtons.OK, MessageBoxIcon.Error);
            DialogResult = DialogResult.Cancel;
            Close();
        }
    }

    /// <summary>
    /// Returns the Base64 SHA-256 of the certificate's SubjectPublicKeyInfo, which is the format
    /// the spki-list argument expects. Any read or parse failure gives an empty string.
    /// </summary>
    private static string GetCertificateSpki(string pemPath)
    {
        try
        {
            // This strips only the first PEM armor lines and line breaks. A file holding several
            // certificates would leave extra text behind and fail Base64 decoding.
            string pemContent = File.ReadAllText(pemPath)
                .Replace("-----BEGIN CERTIFICATE-----", "")
                .Replace("-----END CERTIFICATE-----", "")
                .Replace("\r", "")
                .Replace("\n", "")
                .Trim();

            byte[] certData = Convert.FromBase64String(pemContent);
            using var cert = new System.Security.Cryptography.X509Certificates.X509Certificate2(certData);

            // The hash covers the DER-encoded public key info, not the whole certificate, so it
            // stays the same if the certificate is reissued with the same key.
            byte[] publicKeyBytes = cert.PublicKey.ExportSubjectPublicKeyInfo();
            using var sha256 = System.Security.Cryptography.SHA256.Create();
            byte[] hash = sha256.ComputeHash(publicKeyBytes);

            return Convert.ToBase64String(hash);
        }
        catch
        {
            return string.Empty;
        }
    }

    private async Task HandleWebView2MissingAsync()
    {
        var result = MessageBox.Show(this,
            "De Microsoft Edge WebView2 Runtime is vereist voor de ingebouwde browser, maar is niet geïnstalleerd op dit systeem.\n\n" +
            "Wil je WebView2 nu downloaden en installeren? (ca. 2 MB, internetverbinding vereist)\n\n" +
            "Na de installatie kun je opnieuw op \"Inloggen bij YouTube\" klikken.",
            "WebView2 Runtime vereist",
            MessageBoxButtons.YesNo,
            MessageBoxIcon.Question);

        // Anything other than Yes, including closing the dialog, cancels the login form.
        if (result != DialogResult.Yes)
        {
            DialogResult = DialogResult.Cancel;
            Close();
            return;
        }

        // A fixed temp file name means a second run overwrites the earlier download. The finally
        // block deletes it either way.
        string installerPath = Path.Combine(Path.GetTempPath(), "MicrosoftEdgeWebview2Setup.exe");
        try
        {
            _statusLabel.Text = "WebView2 downloaden...";
            _saveButton.Enabled = false;

            byte[] data = await Http.GetByteArrayAsync(WebView2InstallerUrl);
            await File.WriteAllBytesAsync(installerPath, data);

            _statusLabel.Text = "WebView2 installeren...";
            // /install = stille globale installatie door Microsoft zelf
            var psi = new System.Diagnostics.ProcessStartInfo
            {
                FileName = installerPath,
                Arguments = "/install",
                UseShellExecute = true,
            };

            // UseShellExecute lets Windows show the elevation prompt. Process.Start can return
            // null, in which case nothing is awaited.
            using var process = System.Diagnostics.Process.Start(psi);
            if (process is not null)
                await process.WaitForExitAsync();

            // The installer's exit code is not used. Success is judged only by the registry check.
            if (IsWebView2Installed())
            {
                var retry = MessageBox.Show(this,
                    "WebView2 is succesvol geïnstalleerd!\n\nWil je nu inloggen bij YouTube?",
                    "Installatie geslaagd", MessageBoxButtons.YesNo, MessageBoxIcon.Information);

                if (retry == DialogResult.Yes)
                    await InitializeWebViewAsync();
                else
                {
                    DialogResult = DialogResult.Cancel;
                    Close();
                }
            }
            else
            {
                MessageBox.Show(this,
                    "De WebView2 installatie lijkt niet geslaagd. Probeer het handmatig te installeren via:\n\n" +
                    "https://developer.microsoft.com/microsoft-edge/webview2/",
                    "Installatie mislukt", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                DialogResult = DialogResult.Cancel;
                Close();
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show(this,
                $"Downloaden of installeren van WebView2 mislukt:\n\n{ex.Message}\n\n" +
                "Installeer het handmatig via:\nhttps://developer.microsoft.com/microsoft-edge/webview2/",
                "Fout", MessageBoxButtons.OK, MessageBoxIcon.Error);
            DialogResult = DialogResult.Cancel;
            Close();
        }
        finally
        {
            _saveButton.Enabled = true;
            _statusLabel.Text = "Log hieronder in bij je Google-account. Klik daarna op \"Cookies opslaan\".";
            // Deletion errors are ignored, for example when the installer still holds the file
            // open.
            try { File.Delete(installerPath); } catch { }
        }
    }

    private static bool IsWebView2Installed()
    {
        // Controleer zowel HKLM als HKCU
        foreach (var key in new[] { @"SOFTWARE\WOW6432Node\Microsoft\EdgeUpdate\Clients\{F3017226-FE2A-4295-8BDF-00C3A9A7E4C5}",
                                      @"SOFTWARE\Microsoft\EdgeUpdate\Clients\{F3017226-FE2A-4295-8BDF-00C3A9A7E4C5}" })
        {
            using var regKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(key);
            var version = regKey?.GetValue("pv") as string;
            if (!string.IsNullOrEmpty(version) && version != "0.0.0.0")
                return true;
        }

        using var hkcuKey = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(
            @"Software\Microsoft\EdgeUpdate\Clients\{F3017226-FE2A-4295-8BDF-00C3A9A7E4C5}");
        var hkcuVersion = hkcuKey?.GetValue("pv") as string;
        return !string.IsNullOrEmpty(hkcuVersion) && hkcuVersion != "0.0.0.0";
    }

    private async Task SaveCookiesAsync()
    {
        if (_webView?.CoreWebView2 is null)
        {
            MessageBox.Show(this, "De browser is nog niet geïnitialiseerd.", "Fout",
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        _saveButton.Enabled = false;
        _saveButton.Text = "Bezig...";

        try
        {
            // A null URI returns every cookie in the profile. Domain matching is a substring
            // check, so subdomains such as accounts.google.com are included.
            var loginCookies = (await _webView.CoreWebView2.CookieManager.GetCookiesAsync(null))
                .Where(c => c.Domain.Contains("youtube.com", StringComparison.OrdinalIgnoreCase)
                         || c.Domain.Contains("google.com", StringComparison.OrdinalIgnoreCase))
                .ToList();

            // Returns without closing, so the user can sign in further and try again. The finally
            // block re-enables the button.
            if (loginCookies.Count == 0)
            {
                MessageBox.Show(this,
                    "Geen cookies gevonden voor youtube.com/google.com. Ben je daadwerkelijk ingelogd?",
                    "Geen cookies gevonden", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            string cookiesPath = ToolPaths.CookiesPath;
            // The ! assumes CookiesPath contains a directory part. A bare file name would give
            // null here.
            Directory.CreateDirectory(Path.GetDirectoryName(cookiesPath)!);
            WriteNetscapeCookieFile(cookiesPath, loginCookies);

            SavedCookiesPath = cookiesPath;
            // The dialog is closed only after the file is written, so the caller can rely on
            // SavedCookiesPath when the result is OK.
            DialogResult = DialogResult.OK;
            Close();
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, $"Opslaan van cookies mislukt: {ex.Message}",
                "Fout", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        finally
        {
            _saveButton.Enabled = true;
            _saveButton.Text = "Cookies opslaan";
        }
    }

    private static void WriteNetscapeCookieFile(string path, IEnumerable<CoreWebView2Cookie> cookies)
    {
        // append: false replaces any earlier cookie file completely.
        using var writer = new StreamWriter(path, append: false);
        writer.WriteLine("# Netscape HTTP Cookie File");
        writer.WriteLine("# Automatisch gegenereerd door yt-dlp Queue, niet handmatig bewerken.");
        writer.WriteLine();

        foreach (var cookie in cookies)
        {
            // A leading dot marks a domain cookie. Host-only cookies get FALSE, so the downloader
            // sends them only to that exact host.
            string includeSubdomains = cookie.Domain.StartsWith('.') ? "TRUE" : "FALSE";
            string secure = cookie.IsSecure ? "TRUE" : "FALSE";
            // Session cookies get expiry 0. The inspector treats 0 as having no expiry and reports
            // SessionOnly if all cookies are like this. Expires is marked UTC before conversion to
            // Unix seconds.
            long expires = cookie.IsSession ? 0 : new DateTimeOffset(DateTime.SpecifyKind(cookie.Expires, DateTimeKind.Utc)).ToUnixTimeSeconds();
            string cookiePath = string.IsNullOrEmpty(cookie.Path) ? "/" : cookie.Path;

            // Netscape column order is domain, subdomains flag, path, secure, expiry, name, value,
            // separated by tabs.
            writer.WriteLine(string.Join('\t', cookie.Domain, includeSubdomains, cookiePath, secure, expires, cookie.Name, cookie.Value));
        }
    }
}
