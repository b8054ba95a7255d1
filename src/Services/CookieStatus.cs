/*
 * Defines seven named values for a cookie status, from Missing to Valid.
 */
namespace YtDlpQueueDesktop.Services;

public enum CookieStatus
{
    Missing,
    Empty,
    Invalid,
    SessionOnly,
    Expired,
    ExpiringSoon,
    Valid
}
