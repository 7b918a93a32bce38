/*
 * Tests WorkshopWindow against the Site stub. The canvas must load with its editor script answered
 * from the package, and links that leave the origin or ask for a new window must neither navigate
 * away nor open another form. Workshop.exe started with a --preview=80 argument must exit with
 * code 0.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;
using Xunit;

public class WorkshopWindowTests
{
    /// <summary>
    /// InvokeOnClick is protected, so a Control subclass raises Click on the list, and the browser
    /// control answers a click by following the selected link.
    /// </summary>
    private sealed class Pointer : Control { internal void Press(Control target) { InvokeOnClick(target, EventArgs.Empty); } }

    [Fact]
    public void PreviewOpensTheCanvasWithPackagedFiles() => Harness.Desktop(() =>
    {
        var site = Harness.StartSite();
        using (var window = new WorkshopWindow(site))
        {
            window.Show();
            var browser = window.Controls.OfType<WebView2>().Single();
            Harness.Loaded(browser, "200 " + site + "canvas ");
            Assert.Contains("X-DorriLor-Source: package", Harness.Loaded(browser, "200 " + site + "static/photocraft/editor.js "));
        }
    });

    [Fact]
    public void AnyOtherArgumentEndsTheProgramWithNoWindow()
    {
        // The program runs as a separate mono process; if it has not ended after 20 seconds it is
        // killed and the test fails.
        using (var program = Process.Start(new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Workshop.exe") + "\" --preview=80") { UseShellExecute = false }))
        {
            var ended = program.WaitForExit(20000);
            if (!ended) program.Kill();
            Assert.True(ended && program.ExitCode == 0);
        }
    }

    [Fact]
    public void PageStaysOnItsOrigin() => Harness.Desktop(() =>
    {
        var site = Harness.StartSite();
        using (var window = new WorkshopWindow(site))
        {
            window.Show();
            var browser = window.Controls.OfType<WebView2>().Single(); var list = Harness.List(browser);
            Harness.Loaded(browser, "链接 http://localhost:");
            list.SelectedItem = list.Items.Cast<object>().Single(item => item.ToString().StartsWith("链接 http://localhost:")); new Pointer().Press(list);
            Assert.StartsWith("200 " + site + "canvas ", Harness.Lines(browser)[0]);
            // The _blank link must load canvas?window=new in the same browser, with no second form
            // opened.
            list.SelectedItem = list.Items.Cast<object>().Single(item => item.ToString().Contains("window=new")); new Pointer().Press(list);
            Harness.Loaded(browser, "200 " + site + "canvas?window=new ");
            Assert.Single(Application.OpenForms.Cast<Form>());
        }
    });
}
