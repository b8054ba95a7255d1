/*
 * Loads the dialog icons from resources embedded in the assembly, picking the first resource name
 * that ends with the requested file name, ignoring case.
 */
using System.Reflection;

namespace YtDlpQueueDesktop;

public static class UiIcons
{
    /// <summary>
    /// Must stay above the icon fields: static initialisers run in declaration order, so placed
    /// below them this field would still be null when Load runs.
    /// </summary>
    private static readonly Assembly Assembly = Assembly.GetExecutingAssembly();

    private static Icon Load(string fileName)
    {
        var names = Assembly.GetManifestResourceNames();

        var resourceName = names.FirstOrDefault(n =>
            n.EndsWith(fileName, StringComparison.OrdinalIgnoreCase));

        if (resourceName is null)
        {
            var available = string.Join("\n", names);
            throw new Exception(
                $"Icon niet gevonden: {fileName}\n" +
                $"Beschikbaar:\n{available}");
        }

        using var stream = Assembly.GetManifestResourceStream(resourceName);
        return new Icon(stream!);
    }

    public static readonly Icon Main = Load("YtDlpQueue.ico");
    public static readonly Icon Settings = Load("global-settings.ico");
    public static readonly Icon Youtube = Load("logon.ico");
}
