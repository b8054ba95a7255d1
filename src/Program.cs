/*
 * Creates the tools folder, registers code-page encodings and runs MainForm on an STA thread until
 * closed.
 */
namespace YtDlpQueueDesktop;

internal static class Program
{
    [STAThread]
    private static void Main()
    {
        ToolPaths.EnsureToolsDir();

        System.Text.Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance);
        ApplicationConfiguration.Initialize();
        Application.Run(new MainForm());
    }
}
