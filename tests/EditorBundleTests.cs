/*
 * Checks that EditorBundle, once registered on a browser, answers its packaged editor script and
 * the fonts in a Fonts folder beside the program, with no site listening on the origin. The tests
 * read the request lines that the browser control lists, where each line holds the status, the URL
 * and the response headers.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Xunit;

public class EditorBundleTests
{
    [Fact]
    public void PackagedFileIsAnsweredFromThePackage() => Harness.Desktop(() =>
    {
        // No site listens on this origin, so only the package can answer.
        var origin = Harness.Loopback(Harness.FreePort()); var browser = Harness.Browser(Harness.Folder());
        // Register has to finish before Navigate, so that its filter and handler are in place when
        // the request is made; Harness.Await pumps window messages until the task ends.
        Harness.Await(new EditorBundle(origin).Register(browser.CoreWebView2));
        browser.CoreWebView2.Navigate(origin + "static/photocraft/editor.js");
        var line = Harness.Loaded(browser, "200 " + origin + "static/photocraft/editor.js ");
        // The headers are compared in order and as exact text, so Content-Length 151 ties this
        // test to the packaged script's size.
        Assert.Contains("Content-Type: text/javascript; charset=utf-8; Content-Length: 151; Cache-Control: public, max-age=31536000, immutable; X-DorriLor-Source: package; ", line);
        Assert.EndsWith("Access-Control-Allow-Origin: " + origin.GetLeftPart(UriPartial.Authority), line);
    });

    [Fact]
    public void FontsBesideTheProgramAreListedAndServed() => Harness.Desktop(() =>
    {
        var fonts = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Fonts"); Directory.CreateDirectory(fonts);
        // The test needs the DejaVu Sans font at this path on the machine that runs it.
        File.Copy("/usr/share/fonts/truetype/dejavu/DejaVuSans.ttf", Path.Combine(fonts, "DejaVuSans.ttf"), true);
        try
        {
            var origin = Harness.Loopback(Harness.FreePort()); var browser = Harness.Browser(Harness.Folder()); var web = browser.CoreWebView2;
            var bundle = new EditorBundle(origin); Harness.Await(bundle.Register(web));
            // fontRoute is a private field read through reflection, so renaming it breaks this
            // test; its leading slash is dropped because origin already ends in '/'.
            var route = origin + ((string)typeof(EditorBundle).GetField("fontRoute", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(bundle)).Substring(1);
            string catalog = null;
            // This handler is added after the bundle's own, so it sees the response the bundle
            // set; rewinding the stream lets the browser read the whole body again.
            web.WebResourceRequested += (sender, args) => { if (args.Request.Uri == route + "catalog") { catalog = new StreamReader(args.Response.Content).ReadToEnd(); args.Response.Content.Position = 0; } };
            web.Navigate(route + "catalog");
            Harness.Until(() => catalog != null);
            // Each catalog row holds family, face and file name separated by '|'; with one font
            // copied, the first row must be DejaVu Sans, Book.
            var row = catalog.Split('\n')[0].Split('|').Select(field => field.Trim()).ToArray();
            Assert.Equal(new[] { "DejaVu Sans", "Book" }, row.Take(2));
            web.Navigate(origin + "static/photocraft/" + row[2]);
            Assert.Contains("Content-Type: font/ttf", Harness.Loaded(browser, "200 " + origin + "static/photocraft/" + row[2] + " "));
            // A file name under the font route that the catalog does not list must get 404.
            web.Navigate(route + "0123.ttf");
            Harness.Loaded(browser, "404 " + route + "0123.ttf ");
        }
        finally { Directory.Delete(fonts, true); }
    });
}
