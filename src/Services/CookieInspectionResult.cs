namespace YtDlpQueueDesktop.Services;

/// <summary>
/// Resultaat van een controle van het cookiesbestand.
/// </summary>
public sealed class CookieInspectionResult
{
    public CookieStatus Status { get; init; }

    public DateTimeOffset? LatestExpiryUtc { get; init; }

    /// <summary>
    /// ExpiringSoon still counts as usable; only the warning differs.
    /// </summary>
    public bool IsUsable => Status == CookieStatus.Valid || Status == CookieStatus.ExpiringSoon;

    public string Message { get; init; } = string.Empty;
}
