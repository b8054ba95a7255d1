namespace YtDlpQueueDesktop;

internal static class Program
{
    [STAThread]
    private static void Main()
    {
        // Ensure the tools folder exists before the main form checks it for missing files.
        ToolPaths.EnsureToolsDir();

        ApplicationConfiguration.Initialize();
        Application.Run(new MainForm());
    }
}
