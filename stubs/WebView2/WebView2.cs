// Stand-in for Microsoft's WebView2 browser control (Microsoft.Web.WebView2), with only what
// YoutubeLoginForm calls. It browses nothing: it shows the address it was sent to and the browser
// arguments, and its cookie manager reads the cookies kept in the profile folder, in the file
// Cookies.txt (Netscape format: domain, subdomains flag, path, secure, expiry in Unix seconds
// with 0 for a session cookie, name, value; separated by tabs).
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.Core
{
    public class CoreWebView2EnvironmentOptions
    {
        public string? AdditionalBrowserArguments { get; set; }
    }

    public class CoreWebView2Environment
    {
        internal string UserDataFolder { get; }
        internal CoreWebView2EnvironmentOptions Options { get; }

        private CoreWebView2Environment(string userDataFolder, CoreWebView2EnvironmentOptions options)
        {
            UserDataFolder = userDataFolder;
            Options = options;
        }

        public static Task<CoreWebView2Environment> CreateAsync(string? browserExecutableFolder, string userDataFolder, CoreWebView2EnvironmentOptions options)
            => Task.FromResult(new CoreWebView2Environment(userDataFolder, options));
    }

    public class CoreWebView2
    {
        private readonly Action<string> _navigated;

        internal CoreWebView2(CoreWebView2Environment environment, Action<string> navigated)
        {
            CookieManager = new CoreWebView2CookieManager(Path.Combine(environment.UserDataFolder, "Cookies.txt"));
            _navigated = navigated;
        }

        public CoreWebView2CookieManager CookieManager { get; }

        public void Navigate(string uri) => _navigated(uri);
    }

    public class CoreWebView2CookieManager
    {
        private readonly string _file;

        internal CoreWebView2CookieManager(string file) => _file = file;

        /// <summary>Gives all the profile's cookies, as the real one does for a null uri (the only one the form passes).</summary>
        public Task<List<CoreWebView2Cookie>> GetCookiesAsync(string? uri)
        {
            var cookies = new List<CoreWebView2Cookie>();
            foreach (var line in File.Exists(_file) ? File.ReadAllLines(_file) : Array.Empty<string>())
            {
                var f = line.Split('\t');
                if (line.StartsWith("#") || f.Length < 7) continue;
                var expires = long.Parse(f[4]);
                cookies.Add(new CoreWebView2Cookie
                {
                    Domain = f[0],
                    Path = f[2],
                    IsSecure = f[3] == "TRUE",
                    IsSession = expires == 0,
                    Expires = expires == 0 ? DateTime.MinValue : DateTimeOffset.FromUnixTimeSeconds(expires).UtcDateTime,
                    Name = f[5],
                    Value = f[6],
                });
            }
            return Task.FromResult(cookies);
        }
    }

    public class CoreWebView2Cookie
    {
        public string Domain { get; internal set; } = "";
        public string Path { get; internal set; } = "";
        public string Name { get; internal set; } = "";
        public string Value { get; internal set; } = "";
        public bool IsSecure { get; internal set; }
        public bool IsSession { get; internal set; }
        public DateTime Expires { get; internal set; }
    }
}

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        private readonly Label _page = new() { Dock = DockStyle.Fill, TextAlign = System.Drawing.ContentAlignment.MiddleCenter };

        public WebView2() => Controls.Add(_page);

        public CoreWebView2? CoreWebView2 { get; private set; }

        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment)
        {
            CoreWebView2 = new CoreWebView2(environment, uri => _page.Text =
                "WebView2-stand-in\n\n" + uri + "\n\n" + environment.Options.AdditionalBrowserArguments);
            return Task.CompletedTask;
        }
    }
}
