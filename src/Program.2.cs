namespace YtDlpQueueDesktop;

internal static class Program
{
    [STAThread]
    private static void Main()
    {
        // Registers the code-page encodings, which .NET does not provide by default, so legacy
        // encodings can be resolved.
        System.Text.Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance);
        ApplicationConfiguration.Initialize();
        Application.Run(new MainForm());
    }
}
