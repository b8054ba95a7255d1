using System.Security.Cryptography.X509Certificates;

namespace YtDlpQueueDesktop.Services;

/// <summary>
/// Writes the Zscaler root certificate from the machine's trusted root store to
/// ToolPaths.ZscalerCertPath as PEM, as SettingsForm's "Cert vernieuwen" does, but silently.
/// </summary>
public static class ZscalerCertInstaller
{
    /// <summary>
    /// Does nothing when the PEM is already there or no Zscaler certificate is trusted; a failure
    /// leaves things as they are.
    /// </summary>
    public static void EnsureInstalled()
    {
        try
        {
            if (File.Exists(ToolPaths.ZscalerCertPath)) return;

            using var store = new X509Store(StoreName.Root, StoreLocation.LocalMachine);
            store.Open(OpenFlags.ReadOnly);
            var cert = store.Certificates
                .Cast<X509Certificate2>()
                .FirstOrDefault(c => c.Subject.Contains("Zscaler", StringComparison.OrdinalIgnoreCase));
            if (cert is null) return;

            Directory.CreateDirectory(Path.GetDirectoryName(ToolPaths.ZscalerCertPath)!);
            File.WriteAllLines(ToolPaths.ZscalerCertPath, new[]
            {
                "-----BEGIN CERTIFICATE-----",
                Convert.ToBase64String(cert.Export(X509ContentType.Cert)),
                "-----END CERTIFICATE-----"
            });
        }
        catch
        {
            // Zonder certificaat starten; downloads melden een onderschepte verbinding zelf.
        }
    }
}
