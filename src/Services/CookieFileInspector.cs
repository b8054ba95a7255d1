using System.Globalization;

namespace YtDlpQueueDesktop.Services;

/// <summary>
/// Controleert een Netscape-formaat cookies.txt zonder het aan yt-dlp over te laten. Daardoor ziet de
/// gebruiker in de UI al vóór het downloaden of de cookies verlopen zijn, in plaats van pas achteraf
/// in het foutlogboek.
/// </summary>
public static class CookieFileInspector
{
    /// <summary>
    /// Cookies van een YouTube-login blijven over het algemeen meerdere dagen geldig; we waarschuwen
    /// daarom al ruim voordat ze daadwerkelijk verlopen, zodat een gebruiker tijdig opnieuw kan inloggen.
    /// </summary>
    public static CookieInspectionResult Inspect(string? path, TimeSpan? expiringSoonWindow = null)
    {
        // The default is a 7-day warning window. A caller can pass a different span.
        expiringSoonWindow ??= TimeSpan.FromDays(7);

        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            return new CookieInspectionResult { Status = CookieStatus.Missing, Message = "Cookies ontbreken" };

        string[] lines;
        try
        {
            lines = File.ReadAllLines(path);
        }
        catch
        {
            return new CookieInspectionResult { Status = CookieStatus.Invalid, Message = "Cookiesbestand is niet leesbaar" };
        }

        // A file that has content but only comments or blank lines is reported as Invalid below,
        // not Empty.
        if (lines.Length == 0)
            return new CookieInspectionResult { Status = CookieStatus.Empty, Message = "Cookiesbestand is leeg" };

        var expiries = new List<DateTimeOffset>();
        bool sawValidCookieLine = false;

        foreach (var raw in lines)
        {
            var line = raw.Trim();
            if (string.IsNullOrWhiteSpace(line) || line.StartsWith('#')) continue;

            var fields = line.Split('\t');
            // Falls back to splitting on spaces for files whose tabs were converted. A cookie
            // value containing spaces would then shift the columns.
            if (fields.Length < 7)
                fields = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (fields.Length < 7) continue;

            sawValidCookieLine = true;
            // Zero, negative or non-numeric expiry fields are skipped. The line still counts as a
            // valid cookie.
            if (long.TryParse(fields[4].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var expiresEpoch)
                && expiresEpoch > 0)
            {
                try
                {
                    // Values outside the range DateTimeOffset supports throw and are skipped.
                    expiries.Add(DateTimeOffset.FromUnixTimeSeconds(expiresEpoch));
                }
                catch
                {
                    // Ongeldige tijdstempel in dit veld — negeren zonder het hele bestand af te keuren.
                }
            }
        }

        if (!sawValidCookieLine)
            return new CookieInspectionResult { Status = CookieStatus.Invalid, Message = "Geen geldige cookies gevonden" };

        if (expiries.Count == 0)
            return new CookieInspectionResult { Status = CookieStatus.SessionOnly, Message = "Alleen sessiecookies aanwezig" };

        var now = DateTimeOffset.UtcNow;
        // Only the latest expiry is used. Example: with cookies expiring in 2 days and in 30 days,
        // the file counts as Valid.
        var latest = expiries.Max();

        if (latest <= now)
            return new CookieInspectionResult
            {
                Status = CookieStatus.Expired,
                Message = $"Cookies verlopen op {latest.LocalDateTime:dd-MM-yyyy HH:mm}",
                LatestExpiryUtc = latest,
            };

        // The bound is inclusive. Example: latest expiry 7 days from now with the default window
        // gives ExpiringSoon.
        if (latest <= now.Add(expiringSoonWindow.Value))
            return new CookieInspectionResult
            {
                Status = CookieStatus.ExpiringSoon,
                Message = $"Cookies verlopen bijna ({latest.LocalDateTime:dd-MM-yyyy HH:mm})",
                LatestExpiryUtc = latest,
            };

        return new CookieInspectionResult
        {
            Status = CookieStatus.Valid,
            Message = $"Cookies geldig tot {latest.LocalDateTime:dd-MM-yyyy HH:mm}",
            LatestExpiryUtc = latest,
        };
    }
}
