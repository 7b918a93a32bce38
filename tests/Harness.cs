/*
 * Shared test helpers that run every test body, one at a time, on a single STA window thread and
 * pump WinForms messages while they wait, so continuations of the program can run. They also start
 * the Site stub on free loopback ports, drive the ConnectionBar dialogs from a timer, and read the
 * request lines that the browser control lists.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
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

    /// <summary>
    /// Port 0 lets the system choose a free port; the probe is stopped so that the caller can bind
    /// that port.
    /// </summary>
    internal static int FreePort() { var probe = new TcpListener(IPAddress.Loopback, 0); probe.Start(); var port = ((IPEndPoint)probe.LocalEndpoint).Port; probe.Stop(); return port; }
    internal static Uri Loopback(int port) { return new Uri("http://127.0.0.1:" + port + "/"); }
    internal static Uri StartSite() { var port = FreePort(); new Site(port, Static, Version).Start(); return Loopback(port); }
    internal static string Folder() { var folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N")); Directory.CreateDirectory(folder); return folder; }

    private static readonly BlockingCollection<Action> Bodies = new BlockingCollection<Action>();

    /// <summary>
    /// STA is needed by WinForms; the thread takes bodies in order, one after another, and as a
    /// background thread it does not keep the process alive.
    /// </summary>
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
        // The failure is thrown again on the runner's thread with its original stack trace.
        if (failure != null) ExceptionDispatchInfo.Capture(failure).Throw();
    }

    /// <summary>Pumps the window messages, which the program's continuations run on, until done.</summary>
    internal static void Until(Func<bool> done) { var end = DateTime.UtcNow.AddSeconds(20); while (!done()) { if (DateTime.UtcNow > end) throw new TimeoutException(); Application.DoEvents(); Thread.Sleep(10); } }
    /// <summary>
    /// GetResult throws the task's own exception, not one wrapped in an AggregateException.
    /// </summary>
    internal static void Await(Task task) { Until(() => task.IsCompleted); task.GetAwaiter().GetResult(); }

    /// <summary>
    /// Chooses a dialog item of the bar's menu (1 局域网加速…, 2 自动选线…), enters the address and
    /// applies it. Returns the message that the dialog then shows, or null when it closed.
    /// </summary>
    internal static string Dialog(ConnectionBar bar, int item, string address)
    {
        string message = null; var applied = false;
        // The timer ticks on the window thread while the modal dialog's message loop runs, because
        // the click below does not return until the dialog closes.
        using (var user = new System.Windows.Forms.Timer { Interval = 20 })
        {
            user.Tick += delegate
            {
                var dialog = Application.OpenForms.Cast<Form>().FirstOrDefault(form => form.Modal); if (dialog == null) return;
                var apply = (Button)dialog.AcceptButton; var controls = Descendants(dialog).ToList();
                // The first tick fills the dialog's only TextBox and applies. Later ticks wait
                // until the apply button is enabled again and the dialog is still open, then read
                // the last label as the message and close the dialog. If the dialog closes by
                // itself, message stays null.
                if (!applied) { controls.OfType<TextBox>().Single().Text = address; applied = true; apply.PerformClick(); }
                else if (apply.Enabled && dialog.DialogResult == DialogResult.None) { message = controls.OfType<Label>().Last().Text; dialog.Close(); }
            };
            // The timer must start before the click, because the click blocks while the dialog is
            // shown.
            user.Start(); ((ToolStripDropDownButton)bar.Items[0]).DropDownItems[item].PerformClick();
        }
        return message;
    }
    private static IEnumerable<Control> Descendants(Control parent) { return parent.Controls.Cast<Control>().SelectMany(child => new[] { child }.Concat(Descendants(child))); }

    internal static WebView2 Browser(string profile) { var view = new WebView2(); var environment = CoreWebView2Environment.CreateAsync(null, profile, null); Await(environment); Await(view.EnsureCoreWebView2Async(environment.Result)); return view; }
    internal static ListBox List(WebView2 view) { return view.Controls.OfType<ListBox>().Single(); }
    internal static string[] Lines(WebView2 view) { return List(view).Items.Cast<object>().Select(item => item.ToString()).ToArray(); }
    /// <summary>
    /// The prefix is matched ordinally; a line that does not appear within Until's 20 seconds gives
    /// a TimeoutException.
    /// </summary>
    internal static string Loaded(WebView2 view, string prefix) { string line = null; Until(() => (line = Lines(view).FirstOrDefault(l => l.StartsWith(prefix, StringComparison.Ordinal))) != null); return line; }
}
