using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

internal static class Harness
{
    internal const string Version = "2026.08.1";
    internal static readonly string Static = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "static");

    internal static int FreePort() { var probe = new TcpListener(IPAddress.Loopback, 0); probe.Start(); var port = ((IPEndPoint)probe.LocalEndpoint).Port; probe.Stop(); return port; }
    internal static Uri Loopback(int port) { return new Uri("http://127.0.0.1:" + port + "/"); }
    internal static Uri StartSite() { var port = FreePort(); new Site(port, Static, Version).Start(); return Loopback(port); }
    internal static string Folder() { var folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N")); Directory.CreateDirectory(folder); return folder; }

    private static readonly BlockingCollection<Action> Bodies = new BlockingCollection<Action>();

    static Harness() { var window = new Thread(() => { foreach (var body in Bodies.GetConsumingEnumerable()) body(); }) { IsBackground = true }; window.SetApartmentState(ApartmentState.STA); window.Start(); }

    /// <summary>
    /// Runs a test's body on the one window thread, whose controls install the message context
    /// that the program's continuations run on, so the runner's thread never gets it.
    /// </summary>
    internal static void Desktop(Action body)
    {
        Exception failure = null; var done = new ManualResetEventSlim();
        Bodies.Add(() => { try { body(); } catch (Exception ex) { failure = ex; } finally { done.Set(); } });
        done.Wait();
        if (failure != null) ExceptionDispatchInfo.Capture(failure).Throw();
    }

    /// <summary>Pumps the window messages, which the program's continuations run on, until done.</summary>
    internal static void Until(Func<bool> done) { var end = DateTime.UtcNow.AddSeconds(20); while (!done()) { if (DateTime.UtcNow > end) throw new TimeoutException(); Application.DoEvents(); Thread.Sleep(10); } }
    internal static void Await(Task task) { Until(() => task.IsCompleted); task.GetAwaiter().GetResult(); }

    internal static WebView2 Browser(string profile) { var view = new WebView2(); var environment = CoreWebView2Environment.CreateAsync(null, profile, null); Await(environment); Await(view.EnsureCoreWebView2Async(environment.Result)); return view; }
    internal static ListBox List(WebView2 view) { return view.Controls.OfType<ListBox>().Single(); }
    internal static string[] Lines(WebView2 view) { return List(view).Items.Cast<object>().Select(item => item.ToString()).ToArray(); }
    internal static string Loaded(WebView2 view, string prefix) { string line = null; Until(() => (line = Lines(view).FirstOrDefault(l => l.StartsWith(prefix, StringComparison.Ordinal))) != null); return line; }
}
