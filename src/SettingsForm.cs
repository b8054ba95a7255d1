/*
 * Shows a modal settings dialog that edits a copy of the app settings and hands it back through
 * Result, and also works as a control panel for the three external tools, the YouTube cookie file
 * and an exported root certificate. The constructor builds the whole layout and wires every
 * button. Once the form is visible, the tool versions are queried one after another, and only then
 * is the cookie status read. Result is replaced only by a Save click, so on Cancel it still holds
 * the passed values, except for the cookie path, which always comes from ToolPaths.
 */
using YtDlpQueueDesktop.Models;
using YtDlpQueueDesktop.Services;
using System.Security.Cryptography.X509Certificates;

namespace YtDlpQueueDesktop;

public class SettingsForm : Form
{
    private readonly TextBox _outputDirBox;
    private readonly NumericUpDown _maxConcurrentBox;
    private readonly Label _cookieStatusLabel;
    private readonly Label _ytVersionLabel;
    private readonly Label _ffmpegVersionLabel;
    private readonly Label _denoVersionLabel;
    private readonly Label _zscalerStatusLabel;
    private readonly Button _updateYtDlpButton;
    private readonly Button _updateFfmpegButton;
    private readonly Button _updateDenoButton;
    /// <summary>
    /// Never null: it is set in the constructor to a copy of the incoming values and replaced
    /// wholesale by ApplyValues, and its cookie path always comes from ToolPaths rather than from
    /// the passed settings.
    /// </summary>
    public AppSettings Result { get; private set; }
    public SettingsForm(AppSettings current)
    {
        Result = new AppSettings
        {
            OutputDirectory = current.OutputDirectory,
            MaxConcurrentDownloads = current.MaxConcurrentDownloads,
            CookiesFilePath = ToolPaths.CookiesPath
        };
        Text = "Instellingen";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterParent;
        MaximizeBox = false;
        MinimizeBox = false;
        Icon = UiIcons.Settings;
        ShowIcon = true;
        AutoScaleMode = AutoScaleMode.Dpi;
        ClientSize = new Size(560, 360);
        BackColor = SystemColors.Control;
        ForeColor = SystemColors.ControlText;


        // Rows 0–5 hold the fields, separator and tool grid, and row 6 stays empty. Row 7 is the
        // only percent-sized row and takes the leftover height, so the button bar docked to its
        // bottom sits at the foot of the dialog.
        var layout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            Padding = new Padding(16),
            ColumnCount = 3,
            RowCount = 8
        };
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        for (var i = 0; i < 7; i++) layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));

        layout.Controls.Add(NewLabel("Outputmap:"), 0, 0);
        _outputDirBox = NewTextBox(Result.OutputDirectory);
        layout.Controls.Add(_outputDirBox, 1, 0);
        var browse = NewButton("...");
        browse.Click += (_, _) => BrowseFolder(_outputDirBox);
        layout.Controls.Add(browse, 2, 0);

        layout.Controls.Add(NewLabel("Max. gelijktijdige downloads:"), 0, 1);
        // Clamping is needed because assigning a Value outside Minimum..Maximum throws. A stored 0
        // shows as 1 and a stored 25 shows as 10, and Save writes back that clamped value.
        _maxConcurrentBox = new NumericUpDown
        {
            Minimum = 1,
            Maximum = 10,
            Value = Math.Clamp(Result.MaxConcurrentDownloads, 1, 10),
            Width = 70,
            Anchor = AnchorStyles.Left,
            Margin = new Padding(0, 4, 0, 4)
        };
        layout.Controls.Add(_maxConcurrentBox, 1, 1);

        layout.Controls.Add(NewLabel("Verzamel YouTube cookies:"), 0, 2);
        var loginButton = NewButton("Inloggen bij YouTube...");
        loginButton.Click += (_, _) => OpenYoutubeLogin();
        layout.Controls.Add(loginButton, 1, 2);

        layout.Controls.Add(NewLabel("Cookie-status:"), 0, 3);
        _cookieStatusLabel = new Label
        {
            Text = "Controleren...",
            AutoSize = true,
            Anchor = AnchorStyles.Left,
            Margin = new Padding(0, 6, 0, 4)
        };
        layout.Controls.Add(_cookieStatusLabel, 1, 3);

        var separator = new Panel
        {
            Height = 1,
            BackColor = SystemColors.ControlDark,
            Dock = DockStyle.Fill,
            Margin = new Padding(0, 8, 0, 8)
        };
        layout.SetColumnSpan(separator, 3);
        layout.Controls.Add(separator, 0, 4);

        // Fixed 32-pixel rows keep each tool's name, version text and button on one line, and the
        // 70-pixel first column holds the names.
        var toolsGrid = new TableLayoutPanel
        {
            AutoSize = true,
            Dock = DockStyle.Fill,
            ColumnCount = 3,
            RowCount = 4
        };
        toolsGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 70));
        toolsGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        toolsGrid.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        for (var i = 0; i < 4; i++) toolsGrid.RowStyles.Add(new RowStyle(SizeType.Absolute, 32));

        toolsGrid.Controls.Add(NewToolLabel("YT-DLP:"), 0, 0);
        _ytVersionLabel = NewVersionLabel();
        toolsGrid.Controls.Add(_ytVersionLabel, 1, 0);
        _updateYtDlpButton = NewButton("Update");
        // The three Update handlers differ only in the label, button and check/install pair they
        // pass. Each button disables only itself, so updates of different tools can run at the
        // same time.
        _updateYtDlpButton.Click += async (_, _) => await UpdateToolAsync(
            "yt-dlp",
            _updateYtDlpButton,
            _ytVersionLabel,
            ToolUpdater.CheckYtDlpAsync,
            ToolUpdater.InstallYtDlpAsync);
        toolsGrid.Controls.Add(_updateYtDlpButton, 2, 0);

        toolsGrid.Controls.Add(NewToolLabel("FFMPEG:"), 0, 1);
        _ffmpegVersionLabel = NewVersionLabel();
        toolsGrid.Controls.Add(_ffmpegVersionLabel, 1, 1);
        _updateFfmpegButton = NewButton("Update");
        _updateFfmpegButton.Click += async (_, _) => await UpdateToolAsync(
            "ffmpeg",
            _updateFfmpegButton,
            _ffmpegVersionLabel,
            ToolUpdater.CheckFfmpegAsync,
            ToolUpdater.InstallFfmpegAsync);
        toolsGrid.Controls.Add(_updateFfmpegButton, 2, 1);

        toolsGrid.Controls.Add(NewToolLabel("DENO:"), 0, 2);
        _denoVersionLabel = NewVersionLabel();
        toolsGrid.Controls.Add(_denoVersionLabel, 1, 2);
        _updateDenoButton = NewButton("Update");
        _updateDenoButton.Click += async (_, _) => await UpdateToolAsync(
            "deno",
            _updateDenoButton,
            _denoVersionLabel,
            ToolUpdater.CheckDenoAsync,
            ToolUpdater.InstallDenoAsync);
        toolsGrid.Controls.Add(_updateDenoButton, 2, 2);

        // Zscaler
        toolsGrid.Controls.Add(NewToolLabel("Zscaler:"), 0, 3);
        _zscalerStatusLabel = NewVersionLabel();
        // Reflects only whether the PEM file exists on disk, not whether it matches the store. It
        // is read here once and again after each export attempt.
        _zscalerStatusLabel.Text = File.Exists(ToolPaths.ZscalerCertPath) ? "Certificaat aanwezig" : "Geen certificaat";
        _zscalerStatusLabel.ForeColor = File.Exists(ToolPaths.ZscalerCertPath) ? Color.DarkGreen : Color.Firebrick;
        toolsGrid.Controls.Add(_zscalerStatusLabel, 1, 3);
        var exportCertButton = NewButton("Cert vernieuwen");
        // The label is refreshed whether the export succeeded, found nothing or failed, because
        // ExportZscalerCertificate reports its own outcome and catches its own errors.
        exportCertButton.Click += (_, _) =>
        {
            ExportZscalerCertificate();
            _zscalerStatusLabel.Text = File.Exists(ToolPaths.ZscalerCertPath) ? "Certificaat aanwezig" : "Geen certificaat";
            _zscalerStatusLabel.ForeColor = File.Exists(ToolPaths.ZscalerCertPath) ? Color.DarkGreen : Color.Firebrick;
        };
        toolsGrid.Controls.Add(exportCertButton, 2, 3);

        layout.SetColumnSpan(toolsGrid, 3);
        layout.Controls.Add(toolsGrid, 0, 5);

        var buttons = new FlowLayoutPanel
        {
            FlowDirection = FlowDirection.RightToLeft,
            Dock = DockStyle.Bottom,
            AutoSize = true
        };
        // Both buttons carry a DialogResult, so either one closes the modal dialog. Save also runs
        // ApplyValues in its Click handler before ShowDialog returns.
        var cancel = new Button { Text = "Annuleren", DialogResult = DialogResult.Cancel, AutoSize = true };
        var save = new Button { Text = "Opslaan", DialogResult = DialogResult.OK, AutoSize = true };
        save.Click += (_, _) => ApplyValues();

        // Has no DialogResult, so the settings dialog stays open beneath the changelog window.
        var changelogBtn = new Button { Text = "Changelog", AutoSize = true };
        changelogBtn.Click += (_, _) =>
        {
            using var f = new ChangelogForm();
            f.ShowDialog(this);
        };

        // With right-to-left flow the first control added sits rightmost, so the bar reads
        // Changelog, Opslaan, Annuleren from left to right.
        buttons.Controls.Add(cancel);
        buttons.Controls.Add(save);
        buttons.Controls.Add(changelogBtn);
        layout.SetColumnSpan(buttons, 3);
        layout.Controls.Add(buttons, 0, 7);

        Controls.Add(layout);
        // Enter clicks Save, and so runs ApplyValues; Escape acts as Cancel.
        AcceptButton = save;
        CancelButton = cancel;

        // Runs only after the form is visible, so the version checks don't delay opening. The
        // cookie label keeps its placeholder until all three checks have completed.
        Shown += async (_, _) =>
        {
            await LoadVersionsAsync();
            RefreshCookieStatus();
        };
    }

    /// <summary>
    /// The checks run one after another, not in parallel. A failure in one doesn't stop the next,
    /// because SetVersionLabelAsync catches it.
    /// </summary>
    private async Task LoadVersionsAsync()
    {
        await SetVersionLabelAsync(_ytVersionLabel, ToolUpdater.CheckYtDlpAsync);
        await SetVersionLabelAsync(_ffmpegVersionLabel, ToolUpdater.CheckFfmpegAsync);
        await SetVersionLabelAsync(_denoVersionLabel, ToolUpdater.CheckDenoAsync);
    }

    /// <summary>
    /// Shows the installed version even when a newer one exists. An exception of any type from the
    /// check turns the label into a red unknown-version marker.
    /// </summary>
    private static async Task SetVersionLabelAsync(Label lbl, Func<Task<UpdateCheckResult>> check)
    {
        try
        {
            var r = await check();
            lbl.Text = "Actueel: " + r.CurrentVersion;
            lbl.ForeColor = Color.DarkGreen;
        }
        catch
        {
            lbl.Text = "Versie onbekend";
            lbl.ForeColor = Color.Firebrick;
        }
    }

    /// <summary>
    /// The button is disabled and shows a busy text for the whole call. The check decides between
    /// only showing the current version and installing LatestVersion. The finally block restores
    /// the button's original text and enabled state on success and failure alike.
    /// </summary>
    private static async Task UpdateToolAsync(
        string toolName,
        Button button,
        Label label,
        Func<Task<UpdateCheckResult>> check,
        Func<string, string, Task<string>> install)
    {
        button.Enabled = false;
        var old = button.Text;
        button.Text = "Bezig...";
        try
        {
            var result = await check();
            if (!result.IsUpdateAvailable)
            {
                label.Text = "Actueel: " + result.CurrentVersion;
            }
            else
            {
                label.Text = "Updaten naar " + result.LatestVersion + "...";
                // Receives the download URL and the installed version, and its returned string is
                // not used. The label switches to LatestVersion only if install completes without
                // throwing.
                await install(result.DownloadUrl, result.CurrentVersion);
                label.Text = "Actueel: " + result.LatestVersion;
            }
        }
        catch (Exception ex)
        {
            // Any failure in check or install lands here. The exception message is shown in a box
            // that has no owner window.
            label.Text = "Fout";
            MessageBox.Show(ex.Message, "Update fout");
        }
        finally
        {
            button.Enabled = true;
            button.Text = old;
        }
    }

    /// <summary>
    /// The cookie status and the confirmation update only on OK; any other way of closing leaves
    /// the label's text as it was.
    /// </summary>
    private void OpenYoutubeLogin()
    {
        using var form = new YoutubeLoginForm();
        if (form.ShowDialog(this) == DialogResult.OK)
        {
            RefreshCookieStatus();
            MessageBox.Show(this, "Cookies opgeslagen naar:" + Environment.NewLine + ToolPaths.CookiesPath,
                "Inloggen gelukt", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
    }
    /// <summary>
    /// Searches the machine-wide trusted root store for certificates whose subject contains the
    /// searched name, ignoring case, and writes the first match as a PEM file to the certificate
    /// path from ToolPaths. Every error is caught and shown in a message box.
    /// </summary>
    private void ExportZscalerCertificate()
    {
        try
        {
            // Zoek certificaat in de Windows-certificaatopslag
            using var store = new X509Store(StoreName.Root, StoreLocation.LocalMachine);
            store.Open(OpenFlags.ReadOnly);
            var certs = store.Certificates
                .Cast<X509Certificate2>()
                .Where(c => c.Subject.Contains("Zscaler", StringComparison.OrdinalIgnoreCase))
                .ToList();
            store.Close();

            if (certs.Count == 0)
            {
                MessageBox.Show(this,
                    "Geen Zscaler certificaat gevonden in het vertrouwde root archief." +
                    Environment.NewLine + Environment.NewLine +
                    "Zorg dat het Zscaler root certificaat is geinstalleerd op dit systeem.",
                    "Certificaat niet gevonden",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
                return;
            }

            // When several certificates match, the first in store enumeration order is exported.
            var cert = certs.First();
            var certPath = ToolPaths.ZscalerCertPath;
            // The target folder under local app data may not exist yet, and CreateDirectory does
            // nothing if it already does.
            Directory.CreateDirectory(Path.GetDirectoryName(certPath)!);

            // Export als PEM-formaat (het formaat dat curl/yt-dlp verwachten)
            var base64 = Convert.ToBase64String(cert.Export(X509ContentType.Cert));
            // Export with Cert gives the DER bytes, and their base64 between the BEGIN and END
            // lines forms the PEM text. WriteAllLines replaces any earlier file.
            var lines = new List<string>
        {
            "-----BEGIN CERTIFICATE-----",
            base64,
            "-----END CERTIFICATE-----"
        };
            File.WriteAllLines(certPath, lines);

            MessageBox.Show(this,
                "Zscaler certificaat geexporteerd naar:" + Environment.NewLine + certPath,
                "Certificaat geexporteerd",
                MessageBoxButtons.OK,
                MessageBoxIcon.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "Exporteren mislukt:" + Environment.NewLine + ex.Message,
                "Fout", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    private void RefreshCookieStatus()
    {
        // Only the inspector's Message is shown.
        var cookie = CookieFileInspector.Inspect(ToolPaths.CookiesPath);
        _cookieStatusLabel.Text = "Status: " + cookie.Message;
    }

    private void ApplyValues()
    {
        // The folder text is trimmed but not otherwise checked. The decimal Value fits in int
        // because the control limits it to 1..10.
        Result = new AppSettings
        {
            OutputDirectory = _outputDirBox.Text.Trim(),
            MaxConcurrentDownloads = (int)_maxConcurrentBox.Value,
            CookiesFilePath = ToolPaths.CookiesPath
        };
    }

    #region Hulpmethoden
    private static Label NewLabel(string t) => new()
    {
        Text = t,
        AutoSize = true,
        Anchor = AnchorStyles.Left,
        Margin = new Padding(0, 6, 8, 4)
    };
    private static Label NewToolLabel(string t) => new()
    {
        Text = t,
        AutoSize = true,
        Anchor = AnchorStyles.Right,
        Margin = new Padding(0, 7, 8, 0)
    };

    /// <summary>
    /// The placeholder is overwritten by SetVersionLabelAsync or UpdateToolAsync; this helper also
    /// builds the certificate status label.
    /// </summary>
    private static Label NewVersionLabel() => new()
    {
        Text = "Actueel: ...",
        AutoSize = true,
        Anchor = AnchorStyles.Right,
        Margin = new Padding(0, 7, 8, 0)
    };

    private static Button NewButton(string t) => new()
    {
        Text = t,
        AutoSize = true,
        Anchor = AnchorStyles.Left,
        Margin = new Padding(0, 3, 4, 3)
    };

    private static TextBox NewTextBox(string text) => new()
    {
        Text = text,
        Dock = DockStyle.Fill,
        Margin = new Padding(0, 3, 8, 3)
    };

    /// <summary>
    /// Cancelling leaves the text unchanged, and the dialog is shown without an owner window.
    /// </summary>
    private static void BrowseFolder(TextBox target)
    {
        using var dlg = new FolderBrowserDialog();
        if (dlg.ShowDialog() == DialogResult.OK) target.Text = dlg.SelectedPath;
    }
    #endregion
}
