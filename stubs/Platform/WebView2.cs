// Stand-in for the WebView2 browser (Microsoft.Web.WebView2.Core and .WinForms), a browser engine
// for Windows that needs the Edge runtime. It has no renderer and no script engine: Navigate
// requests the page and each URL that the page names in a src attribute, and the control lists one
// line per request and the page's links. Only the members that the program calls.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.Core
{
    public enum CoreWebView2WebResourceContext { All }
    public enum CoreWebView2WebResourceRequestSourceKinds { All }

    public class WebView2RuntimeNotFoundException : Exception { }

    public sealed class CoreWebView2Environment
    {
        private CoreWebView2Environment(string userDataFolder) { UserDataFolder = userDataFolder; }
        public string UserDataFolder { get; }
        /// <summary>
        /// CreateAsync here ignores the browser folder and options and never throws
        /// WebView2RuntimeNotFoundException, unlike WebView2, which throws it when no Edge runtime
        /// is installed.
        /// </summary>
        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder, string userDataFolder, object options) { return Task.FromResult(new CoreWebView2Environment(userDataFolder)); }
        /// <summary>
        /// The reason phrase is dropped in this stub, while WebView2 keeps it on the response it
        /// creates.
        /// </summary>
        public CoreWebView2WebResourceResponse CreateWebResourceResponse(Stream content, int statusCode, string reasonPhrase, string headers) { return new CoreWebView2WebResourceResponse(content, statusCode, headers); }
    }

    public sealed class CoreWebView2WebResourceResponse
    {
        internal CoreWebView2WebResourceResponse(Stream content, int statusCode, string headers) { Content = content; StatusCode = statusCode; Headers = headers; }
        public Stream Content { get; }
        public int StatusCode { get; }
        internal string Headers { get; }
    }

    public sealed class CoreWebView2HttpRequestHeaders
    {
        // The stand-in sends no request headers of its own.
        public bool Contains(string name) { return false; }
    }

    public sealed class CoreWebView2WebResourceRequest
    {
        internal CoreWebView2WebResourceRequest(string uri) { Uri = uri; }
        /// <summary>
        /// Method is fixed at GET in this stub, while WebView2 reports each request's own method.
        /// </summary>
        public string Method { get { return "GET"; } }
        public string Uri { get; }
        public CoreWebView2HttpRequestHeaders Headers { get; } = new CoreWebView2HttpRequestHeaders();
    }

    public sealed class CoreWebView2Deferral : IDisposable
    {
        internal readonly TaskCompletionSource<bool> Done = new TaskCompletionSource<bool>();
        public void Dispose() { Done.TrySetResult(true); }
    }

    public sealed class CoreWebView2WebResourceRequestedEventArgs : EventArgs
    {
        internal readonly List<Task> Deferrals = new List<Task>();
        internal CoreWebView2WebResourceRequestedEventArgs(CoreWebView2WebResourceRequest request) { Request = request; }
        public CoreWebView2WebResourceRequest Request { get; }
        public CoreWebView2WebResourceResponse Response { get; set; }
        public CoreWebView2Deferral GetDeferral() { var deferral = new CoreWebView2Deferral(); Deferrals.Add(deferral.Done.Task); return deferral; }
    }

    public sealed class CoreWebView2NavigationStartingEventArgs : EventArgs
    {
        internal CoreWebView2NavigationStartingEventArgs(string uri) { Uri = uri; }
        public string Uri { get; }
        public bool Cancel { get; set; }
    }

    public sealed class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        internal CoreWebView2NewWindowRequestedEventArgs(string uri) { Uri = uri; }
        public string Uri { get; }
        public bool Handled { get; set; }
    }

    public sealed class CoreWebView2Settings
    {
        public bool AreHostObjectsAllowed { get; set; } = true;
        public bool IsWebMessageEnabled { get; set; } = true;
    }

    public sealed class CoreWebView2
    {
        private static readonly HttpClient Network = new HttpClient();
        private readonly List<Regex> filters = new List<Regex>();
        private readonly List<string> scripts = new List<string>();
        private readonly WinForms.WebView2 view;
        private string page;
        private int navigation;

        internal CoreWebView2(CoreWebView2Environment environment, WinForms.WebView2 control) { Environment = environment; view = control; }
        public CoreWebView2Environment Environment { get; }
        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();
        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
        public event EventHandler<CoreWebView2WebResourceRequestedEventArgs> WebResourceRequested;

        // In a filter, * matches any run of characters.
        public void AddWebResourceRequestedFilter(string uri, CoreWebView2WebResourceContext context, CoreWebView2WebResourceRequestSourceKinds requestSourceKinds) { filters.Add(new Regex("^" + Regex.Escape(uri).Replace(@"\*", ".*") + "$")); }
        // Scripts are kept, not run: the stand-in has no script engine.
        public Task<string> AddScriptToExecuteOnDocumentCreatedAsync(string javaScript) { scripts.Add(javaScript); return Task.FromResult(scripts.Count.ToString()); }

        public void Navigate(string uri)
        {
            var args = new CoreWebView2NavigationStartingEventArgs(uri);
            NavigationStarting?.Invoke(this, args);
            if (!args.Cancel) Load(uri, ++navigation);
        }

        internal void Reload() { if (page != null) Navigate(page); }

        internal void Follow(WinForms.WebView2.Link link)
        {
            if (link.Target != "_blank") { Navigate(link.Href); return; }
            // A _blank link whose NewWindowRequested handler leaves Handled false opens nothing in
            // this stub, while WebView2 then opens the address in a new popup window.
            NewWindowRequested?.Invoke(this, new CoreWebView2NewWindowRequestedEventArgs(link.Href));
        }

        private async void Load(string uri, int current)
        {
            page = uri; view.Clear();
            var html = await Request(uri);
            foreach (Match source in Regex.Matches(html ?? "", "\\ssrc=\"([^\"]*)\"", RegexOptions.IgnoreCase))
            {
                if (current != navigation) return;
                await Request(new Uri(new Uri(uri), source.Groups[1].Value).AbsoluteUri);
            }
            if (current != navigation) return;
            foreach (Match anchor in Regex.Matches(html ?? "", "<a\\s[^>]*>", RegexOptions.IgnoreCase))
            {
                var href = Regex.Match(anchor.Value, "href=\"([^\"]*)\"", RegexOptions.IgnoreCase);
                if (href.Success) view.Add(new WinForms.WebView2.Link(new Uri(new Uri(uri), href.Groups[1].Value).AbsoluteUri, Regex.Match(anchor.Value, "target=\"([^\"]*)\"", RegexOptions.IgnoreCase).Groups[1].Value));
            }
        }

        /// <summary>
        /// A request that matches a filter raises WebResourceRequested and waits for every deferral;
        /// one that no handler answered, like any other, goes over HTTP. Returns the body as text.
        /// </summary>
        private async Task<string> Request(string uri)
        {
            CoreWebView2WebResourceResponse response = null;
            if (filters.Any(filter => filter.IsMatch(uri)))
            {
                var args = new CoreWebView2WebResourceRequestedEventArgs(new CoreWebView2WebResourceRequest(uri));
                WebResourceRequested?.Invoke(this, args);
                await Task.WhenAll(args.Deferrals);
                response = args.Response;
            }
            try
            {
                if (response == null)
                {
                    var answer = await Network.GetAsync(uri);
                    var headers = answer.Headers.Concat(answer.Content.Headers).Select(header => header.Key + ": " + string.Join(", ", header.Value));
                    response = new CoreWebView2WebResourceResponse(await answer.Content.ReadAsStreamAsync(), (int)answer.StatusCode, string.Join("\r\n", headers));
                }
                view.Add(response.StatusCode + " " + uri + "  " + response.Headers.Replace("\r\n", "; "));
                if (response.Content == null) return "";
                using (var body = new StreamReader(response.Content)) return await body.ReadToEndAsync();
            }
            catch (HttpRequestException ex) { view.Add("failed " + uri + "  " + (ex.InnerException ?? ex).Message); return null; }
        }
    }
}

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        private readonly ListBox lines = new ListBox { Dock = DockStyle.Fill, IntegralHeight = false, HorizontalScrollbar = true };

        public WebView2()
        {
            Controls.Add(lines);
            lines.Click += delegate { Activate(); };
            lines.KeyDown += (sender, args) => { if (args.KeyCode == Keys.Enter) Activate(); else if (args.KeyCode == Keys.F5) CoreWebView2?.Reload(); };
        }

        public CoreWebView2 CoreWebView2 { get; private set; }

        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment)
        {
            if (CoreWebView2 == null) CoreWebView2 = new CoreWebView2(environment, this);
            return Task.CompletedTask;
        }

        internal void Clear() { lines.Items.Clear(); }
        internal void Add(object line) { lines.Items.Add(line); }
        private void Activate() { var link = lines.SelectedItem as Link; if (link != null) CoreWebView2?.Follow(link); }

        internal sealed class Link
        {
            internal Link(string href, string target) { Href = href; Target = target; }
            internal string Href { get; }
            internal string Target { get; }
            public override string ToString() { return "链接 " + Href + (Target.Length > 0 ? " (" + Target + ")" : ""); }
        }
    }
}
