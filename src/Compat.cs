using System.Formats.Asn1;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;

// What .NET 6+ gives the program and net48 lacks, where no package fills it.

namespace System
{
    /// <summary>
    /// A calendar date without a time, as Changelog uses it.
    /// </summary>
    public readonly struct DateOnly
    {
        private readonly DateTime _date;

        public DateOnly(int year, int month, int day) => _date = new DateTime(year, month, day);

        public string ToString(string format) => _date.ToString(format);
    }
}

namespace YtDlpQueueDesktop
{
    /// <summary>
    /// The start-up configuration that .NET 6+ generates for a Windows Forms project.
    /// </summary>
    internal static class ApplicationConfiguration
    {
        public static void Initialize()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
        }
    }

    internal static class CompatExtensions
    {
        private const int EM_SETCUEBANNER = 0x1501;

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, string lParam);

        extension(TextBox box)
        {
            /// <summary>
            /// The grey hint shown in an empty box: the cue banner on Windows; Mono has none.
            /// </summary>
            public string PlaceholderText
            {
                set
                {
                    if (Environment.OSVersion.Platform == PlatformID.Win32NT)
                        box.HandleCreated += (_, _) => SendMessage(box.Handle, EM_SETCUEBANNER, (IntPtr)1, value);
                }
            }
        }

        /// <summary>
        /// The DER-encoded SubjectPublicKeyInfo of the key: its algorithm and parameters, then the key.
        /// </summary>
        public static byte[] ExportSubjectPublicKeyInfo(this PublicKey key)
        {
            var writer = new AsnWriter(AsnEncodingRules.DER);
            using (writer.PushSequence())
            {
                using (writer.PushSequence())
                {
                    writer.WriteObjectIdentifier(key.Oid.Value!);
                    if (key.EncodedParameters.RawData.Length > 0)
                        writer.WriteEncodedValue(key.EncodedParameters.RawData);
                }
                writer.WriteBitString(key.EncodedKeyValue.RawData);
            }
            return writer.Encode();
        }
    }
}
