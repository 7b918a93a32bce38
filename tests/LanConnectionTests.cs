/*
 * Tests how LanConnection and ConnectionBar switch between the official site and a LAN cache
 * through the bar's dialogs. They check refused addresses and caches of another catalog, the
 * preference saved as connection.json in the profile, asset checks against the cache, and the
 * health check of the official site. Each cache and site runs in-process as a server on a free
 * loopback port.
 */
using System;
using System.IO;
using System.Windows.Forms;
using Xunit;

public class LanConnectionTests
{
    /// <summary>
    /// The LanCache stub hashes this catalog and reports its version, so the client can compare it
    /// with its own catalog.
    /// </summary>
    private static readonly string Catalog = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "GameWork.ConnectionCatalog.json");
    /// <summary>
    /// Each call starts a new server that keeps running for the rest of the test run.
    /// </summary>
    private static string Cache(string catalog, string folder) { var port = Harness.FreePort(); new LanCache(port, catalog, folder).Start(); return Harness.Loopback(port).AbsoluteUri; }
    private static string Saved(string profile) { return File.ReadAllText(Path.Combine(profile, "connection.json")); }
    /// <summary>
    /// The saved file is compared as exact text: mode first, then address, with no spaces.
    /// </summary>
    private static string Preference(string mode, string address) { return "{\"mode\":\"" + mode + "\",\"address\":\"" + address + "\"}"; }
    private static ConnectionBar Bar(LanConnection link) { var bar = new ConnectionBar(); Harness.Await(bar.Attach(link)); return bar; }

    [Fact]
    public void LanRouteIsUsedSavedAndRestoredAtStart() => Harness.Desktop(() =>
    {
        var site = Harness.StartSite(); var profile = Harness.Folder(); var cache = Cache(Catalog, Harness.Static);
        var link = new LanConnection(site, profile);
        using (var bar = Bar(link))
        {
            // The handler records whether the menu was disabled at any moment while the switch
            // ran.
            var menu = bar.Items[0]; var disabled = false; menu.EnabledChanged += delegate { disabled |= !menu.Enabled; };
            // Null means the dialog closed by itself, so the address was accepted.
            Assert.Null(Harness.Dialog(bar, 1, cache));
            Assert.True(disabled);
        }
        Assert.True(link.Enabled);
        Assert.Equal(Preference("lan", cache), Saved(profile));
        // A new LanConnection on the same profile reads connection.json back, and the menu text
        // shows the LAN route.
        using (var restored = Bar(new LanConnection(site, profile))) Assert.Equal("连接 · 局域网加速", restored.Items[0].Text);
    });

    [Fact]
    public void AddressThatIsNotAPrivateIPv4RootIsRefused() => Harness.Desktop(() =>
    {
        // No site listens on the origin. The addresses are a public IPv4 address, a path below the
        // root, a scheme other than http, a host name and IPv6 loopback, and each must get the
        // same refusal.
        var port = Harness.FreePort(); var profile = Harness.Folder(); var link = new LanConnection(Harness.Loopback(Harness.FreePort()), profile);
        using (var bar = Bar(link))
            foreach (var address in new[] { "http://203.0.113.7:8787/", "http://127.0.0.1:" + port + "/cache", "ftp://127.0.0.1:" + port + "/", "http://localhost:" + port + "/", "http://[::1]:" + port + "/" })
                Assert.Equal("请输入局域网 IPv4 地址和端口，例如 http://192.168.1.20:8787。", Harness.Dialog(bar, 1, address));
        Assert.Equal("official", link.Mode);
        // A refused address leaves no connection.json behind.
        Assert.False(File.Exists(Path.Combine(profile, "connection.json")));
    });

    [Fact]
    public void CacheOfAnotherCatalogIsRefusedAndTheRouteKept() => Harness.Desktop(() =>
    {
        var site = Harness.StartSite(); var profile = Harness.Folder(); var link = new LanConnection(site, profile);
        // The first copy changes only the version. The second keeps the version but adds a
        // newline, so only the catalog's hash differs; both must be refused.
        var versioned = Path.Combine(Harness.Folder(), "catalog.json"); File.WriteAllText(versioned, File.ReadAllText(Catalog).Replace(Harness.Version, "2026.09.1"));
        var edited = Path.Combine(Harness.Folder(), "catalog.json"); File.WriteAllText(edited, File.ReadAllText(Catalog) + "\n");
        using (var bar = Bar(link))
            foreach (var catalog in new[] { versioned, edited })
                Assert.Equal("局域网缓存版本与客户端不一致，已保留当前线路。", Harness.Dialog(bar, 1, Cache(catalog, Harness.Static)));
        Assert.Equal("official", link.Mode);
        Assert.False(link.Enabled);
    });

    [Fact]
    public void CatalogAssetComesFromTheCacheUntilItsFileChanges() => Harness.Desktop(() =>
    {
        var site = Harness.StartSite(); var files = Harness.Folder(); var tiles = Path.Combine(files, "tiles.svg");
        // LanCache indexes the files by their SHA-256 when it starts but reads the bytes only when
        // one is asked for, so a later edit is served under the old hash.
        File.Copy(Path.Combine(Harness.Static, "game", "tiles.svg"), tiles); File.Copy(Path.Combine(Harness.Static, "game", "probe.txt"), Path.Combine(files, "probe.txt"));
        var link = new LanConnection(site, Harness.Folder()); Harness.Await(link.SwitchToLan(Cache(Catalog, files)));
        var browser = Harness.Browser(Harness.Folder()); link.Register(browser.CoreWebView2); var bar = Bar(link);
        browser.CoreWebView2.Navigate(site + "static/game/tiles.svg");
        Assert.Contains("X-GameWork-Source: lan-cache", Harness.Loaded(browser, "200 " + site + "static/game/tiles.svg "));
        // Changing one digit of a colour changes the file's hash, so the check fails: the asset
        // falls back to the site, a diagnostic is set and the route is paused.
        File.WriteAllText(tiles, File.ReadAllText(tiles).Replace("#b2e5cf", "#b2e5ce"));
        browser.CoreWebView2.Navigate(site + "static/game/tiles.svg");
        Assert.DoesNotContain("lan-cache", Harness.Loaded(browser, "200 " + site + "static/game/tiles.svg "));
        Assert.Equal("缓存资源校验失败", link.Diagnostic);
        Assert.False(link.Enabled);
        // The bar's timer re-probes the paused route 15 s later, with the menu disabled meanwhile.
        var menu = bar.Items[0]; var disabled = false; menu.EnabledChanged += delegate { disabled |= !menu.Enabled; };
        // Until waits up to 20 seconds, which leaves room for the 15-second re-probe.
        Harness.Until(() => link.Enabled);
        Assert.True(disabled);
        bar.Dispose();
    });

    [Fact]
    public void OfficialRouteIsTakenOnlyWhenTheSiteIsHealthy() => Harness.Desktop(() =>
    {
        var cache = Cache(Catalog, Harness.Static);
        foreach (var up in new[] { true, false })
        {
            var profile = Harness.Folder(); File.WriteAllText(Path.Combine(profile, "connection.json"), Preference("lan", cache));
            // When up is false, the origin is an unused port, so the health check fails.
            var link = new LanConnection(up ? Harness.StartSite() : Harness.Loopback(Harness.FreePort()), profile);
            using (var bar = Bar(link))
            {
                // The first menu item chooses the official route with no dialog; the menu is
                // enabled again once the check ends.
                var menu = (ToolStripDropDownButton)bar.Items[0]; menu.DropDownItems[0].PerformClick();
                Harness.Until(() => menu.Enabled);
                Assert.Equal(up ? "" : "正式站暂时无法连接，已保留当前线路。", bar.Items[1].Text);
            }
            // The saved preference changes to official only when the site answered; otherwise lan
            // is kept.
            Assert.Equal(Preference(up ? "official" : "lan", cache), Saved(profile));
        }
    });

    [Fact]
    public void AutomaticRouteIsSavedAtOnceAndFollowsTheCache() => Harness.Desktop(() =>
    {
        var site = Harness.StartSite();
        // A working cache must give the automatic LAN route, and an unused port the automatic
        // official route.
        foreach (var route in new[] { new[] { Cache(Catalog, Harness.Static), "连接 · 自动 · 局域网" }, new[] { Harness.Loopback(Harness.FreePort()).AbsoluteUri, "连接 · 自动 · 正式站" } })
        {
            var profile = Harness.Folder();
            using (var bar = Bar(new LanConnection(site, profile)))
            {
                Assert.Null(Harness.Dialog(bar, 2, route[0]));
                // The preference is saved as soon as the dialog applies, even when the address
                // does not answer.
                Assert.Equal(Preference("auto", route[0]), Saved(profile));
                Assert.Equal(route[1], bar.Items[0].Text);
            }
        }
    });
}
