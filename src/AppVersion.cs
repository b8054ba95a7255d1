/*
 * Holds the application version as a compile-time constant string.
 */
namespace YtDlpQueueDesktop;

public static class AppVersion
{
    public const string Version = "1.1.0";
}
