/*
 * Hosts a WebView2 browser in a desktop window that is held to one site origin, and serves editor
 * assets packaged in the assembly, plus fonts from a local folder, to that site. Main picks the
 * origin: either the fixed remote address or a loopback preview port. When the window is shown, it
 * creates a WebView2 environment under a profile folder chosen by origin kind, keeps navigation
 * and popups on the origin, and registers the bundle's request interception and a LAN connection.
 * Only after all that does it navigate to /canvas. EditorBundle answers intercepted GET requests
 * from its resource catalog or from a randomized font route.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

internal sealed class WorkshopWindow : Form
{
    private readonly WebView2 browser = new WebView2();
    private readonly Uri origin;
    private readonly ConnectionBar connections = new ConnectionBar();
    private readonly string profile;

    internal WorkshopWindow(Uri address)
    {
        origin = address;
        // Loopback origins get a profile folder separate from the remote site's, so a preview
        // session does not share cookies or storage with the normal one.
        profile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DorriLor", address.IsLoopback ? "Preview" : "Desktop");
        Text = "游戏工坊"; Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
        Width = 1440; Height = 940; MinimumSize = new Size(900, 620); StartPosition = FormStartPosition.CenterScreen;
        browser.Dock = DockStyle.Fill;
        Controls.Add(browser);
        Controls.Add(connections);
        // Setup runs after the form is shown because WebView2 initialization is awaited;
        // OpenWorkspace reports its own failures and closes the window.
        Shown += async delegate { await OpenWorkspace(); };
    }

    private async Task OpenWorkspace()
    {
        try
        {
            var environment = await CoreWebView2Environment.CreateAsync(null, profile, null);
            await browser.EnsureCoreWebView2Async(environment);
            // With host objects and web messages off, page script has no bridge into this process
            // through either channel.
            var web = browser.CoreWebView2; web.Settings.AreHostObjectsAllowed = false; web.Settings.IsWebMessageEnabled = false;
            web.NavigationStarting += WebNavigationStarting;
            // Every popup is suppressed. A same-origin target opens in the current view instead,
            // and any other target is dropped.
            web.NewWindowRequested += delegate(object sender, CoreWebView2NewWindowRequestedEventArgs args) {
                args.Handled = true; Uri target;
                if (Uri.TryCreate(args.Uri, UriKind.Absolute, out target) && SameOrigin(target)) web.Navigate(target.AbsoluteUri);
            };
            // Interception and the font script are registered before the first navigation so the
            // very first page load already sees them.
            await new EditorBundle(origin).Register(web);
            var link = new LanConnection(origin, environment.UserDataFolder);
            // The attach task starts before navigating and is awaited only afterwards, so the
            // connection bar and the page load proceed together.
            link.Register(web); var attach = connections.Attach(link);
            web.Navigate(new Uri(origin, "/canvas").AbsoluteUri);
            await attach;
        }
        catch (WebView2RuntimeNotFoundException) { MessageBox.Show("请安装 Microsoft Edge WebView2 Runtime 后重新打开游戏工坊。", Text); Close(); }
        catch (Exception ex) { MessageBox.Show("启动工作区失败。\n" + ex.Message, Text); Close(); }
    }

    private bool SameOrigin(Uri other) { return other.Scheme == origin.Scheme && other.Host == origin.Host && other.Port == origin.Port; }
    /// <summary>
    /// Cancels any top-level navigation whose URI is not absolute or leaves the origin.
    /// </summary>
    private void WebNavigationStarting(object sender, CoreWebView2NavigationStartingEventArgs args) { Uri target; if (!Uri.TryCreate(args.Uri, UriKind.Absolute, out target) || !SameOrigin(target)) args.Cancel = true; }

    [STAThread] private static void Main(string[] args)
    {
        var address = new Uri("https://dorrilor.example/");
        if (args.Length > 0)
        {
            int port; if (args.Length != 1 || !args[0].StartsWith("--preview=", StringComparison.Ordinal) || !int.TryParse(args[0].Substring(10), out port) || port < 1024 || port > 65535) return;
            address = new Uri("http://127.0.0.1:" + port + "/");
        }
        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12; Application.EnableVisualStyles(); Application.SetCompatibleTextRenderingDefault(false); Application.Run(new WorkshopWindow(address));
    }
}

internal sealed class EditorBundle
{
    private const string Root = "/static/photocraft/";
    private readonly Uri origin;
    private readonly Assembly assembly = typeof(EditorBundle).Assembly;
    /// <summary>
    /// Keys are absolute URLs. Each tab-separated catalog row holds the route relative to the
    /// origin, the content type, the manifest resource name, and an optional extra absolute URL
    /// that maps to the same row.
    /// </summary>
    private readonly Dictionary<string, string[]> bundled = new Dictionary<string, string[]>(StringComparer.Ordinal);
    private readonly Dictionary<string, string> fontFiles = new Dictionary<string, string>(StringComparer.Ordinal);
    /// <summary>
    /// Keys are file paths compared without case, so a file keeps the same random key across
    /// catalog rebuilds; fontFiles maps those keys back to paths.
    /// </summary>
    private readonly Dictionary<string, string> fontKeys = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// The random segment makes font URLs differ for every EditorBundle instance.
    /// </summary>
    private readonly string fontRoute = Root + "fonts/desktop-" + Guid.NewGuid().ToString("N") + "/";
    private readonly string fontDirectory = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Fonts");

    internal EditorBundle(Uri site)
    {
        origin = site;
        // Dictionary.Add throws on a repeated URL, so a catalog with a duplicate route makes
        // construction fail.
        using (var catalog = new StreamReader(assembly.GetManifestResourceStream("PS.catalog"))) { string line; while ((line = catalog.ReadLine()) != null) { var row = line.Split('\t'); bundled.Add(new Uri(origin, row[0]).AbsoluteUri, row); if (row[3].Length > 0) bundled.Add(row[3], row); } }
    }

    private bool AvailableFont(string path)
    {
        try
        {
            var file = new FileInfo(path);
            // A font is accepted only if neither the folder nor the file is a reparse point and
            // the file holds 1 byte to 64 MiB. I/O and access errors count as unavailable.
            return Directory.Exists(fontDirectory) && (File.GetAttributes(fontDirectory) & FileAttributes.ReparsePoint) == 0 &&
                file.Exists && (file.Attributes & FileAttributes.ReparsePoint) == 0 && file.Length > 0 && file.Length <= 64 * 1024 * 1024;
        }
        catch (IOException) { return false; }
        catch (UnauthorizedAccessException) { return false; }
    }

    private static string LocalName(IDictionary<CultureInfo, string> names)
    {
        // Preference order is en-US, then the UI culture, then zh-CN, then any name, and finally
        // the empty string.
        string value; var cultures = new[] { CultureInfo.GetCultureInfo("en-US"), CultureInfo.CurrentUICulture, CultureInfo.GetCultureInfo("zh-CN") };
        foreach (var culture in cultures) if (names.TryGetValue(culture, out value)) return value;
        return names.Values.FirstOrDefault() ?? "";
    }

    /// <summary>
    /// Builds rows of "family | style | route", with the route relative to Root, such as
    /// "fonts/desktop-&lt;id&gt;/&lt;key&gt;.ttf". Files that fail to load are skipped by the catch
    /// list.
    /// </summary>
    private string FontCatalog()
    {
        var rows = new StringBuilder(); string[] files;
        try { files = Directory.GetFiles(fontDirectory); } catch (IOException) { return ""; } catch (UnauthorizedAccessException) { return ""; }
        foreach (var file in files)
        {
            var type = Path.GetExtension(file).ToLowerInvariant();
            if (type != ".ttf" && type != ".otf") continue;
            if (!AvailableFont(file)) continue;
            try
            {
                var face = new System.Windows.Media.GlyphTypeface(new Uri(file));
                var family = LocalName(face.FamilyNames); var style = LocalName(face.FaceNames);
                // Names containing a pipe, hash or line break are skipped because they would break
                // the row format.
                if (string.IsNullOrWhiteSpace(family) || (family + style).IndexOfAny(new[] { '|', '#', '\r', '\n' }) >= 0) continue;
                string key; if (!fontKeys.TryGetValue(file, out key)) fontKeys[file] = key = Guid.NewGuid().ToString("N") + type;
                fontFiles[key] = file; rows.AppendLine(family + " | " + (string.IsNullOrWhiteSpace(style) ? "Regular" : style) + " | " + fontRoute.Substring(Root.Length) + key);
            }
            catch (IOException) { } catch (ArgumentException) { } catch (NotSupportedException) { } catch (FormatException) { } catch (UnauthorizedAccessException) { }
        }
        return rows.ToString();
    }

    internal async Task Register(CoreWebView2 web)
    {
        var filter = CoreWebView2WebResourceRequestSourceKinds.All;
        foreach (var route in bundled.Keys) web.AddWebResourceRequestedFilter(route, CoreWebView2WebResourceContext.All, filter);
        web.AddWebResourceRequestedFilter(new Uri(origin, fontRoute).AbsoluteUri + "*", CoreWebView2WebResourceContext.All, filter);
        web.WebResourceRequested += delegate(object sender, CoreWebView2WebResourceRequestedEventArgs e) {
            // Requests that are not GET are left unanswered here and go to the network.
            if (e.Request.Method != "GET") return;
            string[] row;
            if (bundled.TryGetValue(e.Request.Uri, out row))
            {
                var packaged = assembly.GetManifestResourceStream(row[2]);
                // Packaged assets are marked cacheable for a year and tagged with a source header
                // that the origin may read through CORS.
                e.Response = web.Environment.CreateWebResourceResponse(packaged, 200, "OK", "Content-Type: " + row[1] + "\r\nContent-Length: " + packaged.Length + "\r\nCache-Control: public, max-age=31536000, immutable\r\nX-DorriLor-Source: package\r\nAccess-Control-Expose-Headers: X-DorriLor-Source\r\nAccess-Control-Allow-Origin: " + origin.GetLeftPart(UriPartial.Authority));
                return;
            }
            var font = new Uri(e.Request.Uri);
            // Only same-authority requests under the font route are answered; other filtered URLs
            // fall through.
            if (font.GetLeftPart(UriPartial.Authority) != origin.GetLeftPart(UriPartial.Authority) || !font.AbsolutePath.StartsWith(fontRoute, StringComparison.Ordinal)) return;
            var key = font.AbsolutePath.Substring(fontRoute.Length);
            Stream stream = null; var type = "text/plain;charset=utf-8";
            // The catalog is rebuilt on every request, so fonts added to the folder while the app
            // runs appear without a restart.
            if (key == "catalog") stream = new MemoryStream(Encoding.UTF8.GetBytes(FontCatalog()));
            else { string file; if (fontFiles.TryGetValue(key, out file) && AvailableFont(file)) { try { stream = File.OpenRead(file); } catch (IOException) { } catch (UnauthorizedAccessException) { } type = key.EndsWith(".otf") ? "font/otf" : "font/ttf"; } }
            e.Response = web.Environment.CreateWebResourceResponse(stream, stream == null ? 404 : 200, stream == null ? "Not Found" : "OK", "Cache-Control: no-store\r\nContent-Type: " + type + "\r\nCross-Origin-Resource-Policy: same-origin");
        };
        using (var reader = new StreamReader(assembly.GetManifestResourceStream("PS.fontCatalogScript")))
            await web.AddScriptToExecuteOnDocumentCreatedAsync(reader.ReadToEnd().Replace("__SITE__", origin.GetLeftPart(UriPartial.Authority)).Replace("__CATALOG__", fontRoute + "catalog"));
    }
}
