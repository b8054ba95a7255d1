/*
 * Defines five named values for a download's status.
 */
namespace YtDlpQueueDesktop.Models;

public enum DownloadStatus
{
    Wachtend,
    Bezig,
    Voltooid,
    Mislukt,
    Geannuleerd
}
