/*
 * Serves static page assets to a WebView2 view from a LAN cache gateway instead of the official
 * origin, but only while the gateway and the official site both match an embedded catalog. The
 * constructor loads and hashes that catalog. Restore, SwitchToLan and CheckPreferred choose a
 * route, persist it and validate a gateway before making it active. Register then answers matching
 * GET requests with assets checked by size and SHA-256, or leaves them to the network.
 * routeRevision lets a later route switch discard the result of an older in-flight probe, and
 * Changed is raised through Notify when the route or diagnostic changes.
 */
using Microsoft.Web.WebView2.Core;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

internal sealed class LanConnection {
  /// <summary>
  /// The shape persisted in connection.json, where Save writes mode as "official", "lan" or "auto".
  /// </summary>
  public sealed class Preference { public string mode { get; set; } public string address { get; set; } }
  /// <summary>
  /// Derives from IOException so IsConnectionError treats a non-success status as a connection
  /// failure, while Explain can still read the status code.
  /// </summary>
  private sealed class UnexpectedResponse : IOException {
    internal HttpStatusCode Status { get; private set; }
    internal UnexpectedResponse(HttpStatusCode status) { Status = status; }
  }
  /// <summary>
  /// assets is keyed by request absolute path, and probe is one of those keys that CheckGateway
  /// downloads as a live test.
  /// </summary>
  private sealed class Catalog { public string version { get; set; } public string probe { get; set; } public Dictionary<string, Asset> assets { get; set; } }
  /// <summary>
  /// size is the exact expected byte count and also serves as the download limit passed to Read.
  /// </summary>
  private sealed class Asset { public string sha256 { get; set; } public int size { get; set; } public string mime { get; set; } }

  private readonly Uri origin;
  private readonly string preferenceFile;
  private readonly Catalog catalog;
  /// <summary>
  /// Lowercase hex SHA-256 of the raw embedded catalog bytes, which the gateway's info endpoint
  /// must report unchanged.
  /// </summary>
  private readonly string catalogHash;
  /// <summary>
  /// Only the official client uses the system proxy. Both clients disable redirects, cookies and
  /// decompression, and have no built-in timeout because Read applies a deadline per request.
  /// </summary>
  private readonly HttpClient official = Client(true);
  private readonly HttpClient local = Client(false);
  /// <summary>
  /// Caps concurrent LAN asset downloads at four. Register uses Wait(0), so any extra request goes
  /// to the network instead of queueing.
  /// </summary>
  private readonly SemaphoreSlim downloads = new SemaphoreSlim(4);
  private readonly JavaScriptSerializer json = new JavaScriptSerializer();
  /// <summary>
  /// Null means assets are not being served from the LAN.
  /// </summary>
  private Uri active;
  private DateTime nextProbe;
  private bool checking;
  /// <summary>
  /// Incremented by each switch, so probes that started earlier can tell their result is stale.
  /// </summary>
  private int routeRevision;
  /// <summary>
  /// A shared version check that is reused by every caller until it has completed and checkExpires
  /// has passed.
  /// </summary>
  private Task<bool> officialCheck;
  private DateTime checkExpires;

  internal LanConnection(Uri site, string profile) {
    Mode = "official";
    origin = site;
    preferenceFile = Path.Combine(profile, "connection.json");
    // The embedded catalog resource must exist, because a null stream would make CopyTo throw and
    // construction would fail.
    using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("GameWork.ConnectionCatalog"))
    using (MemoryStream buffer = new MemoryStream()) { stream.CopyTo(buffer); var bytes = buffer.ToArray(); catalogHash = Hash(bytes); catalog = json.Deserialize<Catalog>(Encoding.UTF8.GetString(bytes)); }
  }

  internal event Action Changed;
  internal bool Enabled { get { return active != null; } }
  internal string LastAddress { get; private set; }
  internal string Mode { get; private set; }
  internal string Diagnostic { get; private set; }
  /// <summary>
  /// True when LAN or auto mode is chosen but no gateway is active, for example after Pause clears
  /// active.
  /// </summary>
  internal bool Paused { get { return Mode != "official" && active == null; } }

  private static HttpClient Client(bool proxy) { return new HttpClient(new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false, UseProxy = proxy, AutomaticDecompression = DecompressionMethods.None }) { Timeout = Timeout.InfiniteTimeSpan }; }

  internal void Register(CoreWebView2 web) { web.AddWebResourceRequestedFilter(new Uri(origin, "/static/*").AbsoluteUri, CoreWebView2WebResourceContext.All, CoreWebView2WebResourceRequestSourceKinds.All); web.WebResourceRequested += async delegate(object sender, CoreWebView2WebResourceRequestedEventArgs args) {
    // The gateway is captured once so later checks can detect a switch across awaits. Range
    // requests are skipped because the handler always returns the full body with status 200.
    Uri gateway = active; if (gateway == null || Paused || args.Response != null || args.Request.Method != "GET" || args.Request.Headers.Contains("Range")) return;
    // Requests must share scheme, host and port with origin and have a catalog entry.
    Uri uri = new Uri(args.Request.Uri); Asset asset; if (uri.GetLeftPart(UriPartial.Authority) != origin.GetLeftPart(UriPartial.Authority) || !catalog.assets.TryGetValue(uri.AbsolutePath, out asset)) return;
    var deferral = args.GetDeferral(); try {
      if (!await CurrentVersion()) { Pause(gateway, "正式站版本暂不可核对"); return; }
      // Rechecked after the await because the route may have changed meanwhile.
      if (active != gateway || Paused || !downloads.Wait(0)) return;
      // A download that finishes after a route change is discarded.
      try { byte[] bytes = await ReadAsset(gateway, asset); if (active != gateway) return;
        args.Response = web.Environment.CreateWebResourceResponse(new MemoryStream(bytes, false), 200, "OK", "Content-Type: " + asset.mime + "\r\nContent-Length: " + bytes.Length + "\r\nCache-Control: no-store\r\nX-GameWork-Source: lan-cache\r\nCross-Origin-Resource-Policy: same-origin\r\nX-Content-Type-Options: nosniff");
      } catch (Exception ex) { if (!IsConnectionError(ex)) throw; Pause(gateway, Explain(ex)); }
      finally { downloads.Release(); }
    } finally { deferral.Dispose(); }
  }; }

  /// <summary>
  /// A missing file keeps official mode. Read or parse errors accepted by IsConnectionError, or
  /// access denial, are also ignored.
  /// </summary>
  internal async Task Restore() {
    Preference preference;
    try { if (!File.Exists(preferenceFile)) return; preference = json.Deserialize<Preference>(File.ReadAllText(preferenceFile)); }
    catch (Exception ex) { if (!IsConnectionError(ex) && !(ex is UnauthorizedAccessException)) throw; return; }
    // LastAddress is restored even in official mode, so a later switch can reuse it.
    if (preference != null) { LastAddress = preference.address; if (preference.mode == "lan" || preference.mode == "auto") { Mode = preference.mode; await CheckPreferred(); } }
  }
  internal async Task CheckPreferred() {
    // Skips when official, already probing or still inside the retry window.
    if (Mode == "official" || checking || DateTime.UtcNow < nextProbe) return; Uri gateway; if (!TryPrivateGateway(LastAddress, out gateway)) return;
    // nextProbe is set before awaiting, so repeated calls stay at least 20 seconds apart.
    int revision = routeRevision; checking = true; nextProbe = DateTime.UtcNow.AddSeconds(20);
    // The result is applied only if no switch happened during validation.
    try { await Validate(gateway); if (revision == routeRevision) UseGateway(gateway); }
    catch (InvalidOperationException ex) { if (revision == routeRevision) { active = null; Diagnostic = ex.Message; Notify(); } }
    finally { checking = false; }
  }
  private void UseGateway(Uri gateway) { bool changed = active != gateway || Diagnostic != null; active = gateway; Diagnostic = null; nextProbe = DateTime.UtcNow.AddSeconds(20); if (changed) Notify(); }
  internal async Task SwitchToLan(string address, bool automatic = false) {
    // Bumping the revision invalidates any probe still in flight.
    Uri gateway; if (!TryPrivateGateway(address, out gateway)) throw new ArgumentException("请输入局域网 IPv4 地址和端口，例如 http://192.168.1.20:8787。"); routeRevision++;
    // Dropping the cached check forces a fresh official version check for the new route.
    officialCheck = null;
    // Automatic mode saves first and probes afterwards. A failed probe only sets Diagnostic and
    // does not throw.
    if (automatic) { Save("auto", gateway.AbsoluteUri); Mode = "auto"; LastAddress = gateway.AbsoluteUri; active = null; Diagnostic = "正在检测局域网"; nextProbe = DateTime.MinValue; Notify(); await CheckPreferred(); return; }
    // Manual mode validates before saving, so a failure leaves the previous route and saved file
    // unchanged.
    try { await Validate(gateway); }
    catch (InvalidOperationException ex) { throw new InvalidOperationException(ex.Message + "，已保留当前线路。", ex); }
    Save("lan", gateway.AbsoluteUri); Mode = "lan"; LastAddress = gateway.AbsoluteUri; UseGateway(gateway);
  }
  private async Task Validate(Uri gateway) {
    bool[] checks;
    // Both checks run concurrently. A connection error from either becomes an
    // InvalidOperationException carrying Explain's message.
    try { checks = await Task.WhenAll(CurrentVersion(), CheckGateway(gateway)); }
    catch (Exception ex) { if (!IsConnectionError(ex)) throw; throw new InvalidOperationException(Explain(ex), ex); }
    // A LAN mismatch is reported before an official mismatch.
    if (!checks[1]) throw new InvalidOperationException("局域网缓存版本与客户端不一致"); if (!checks[0]) throw new InvalidOperationException("正式站版本与客户端不一致，或暂时无法核对");
  }
  /// <summary>
  /// Example: a check finishes at t=0 and expires at t=20, so a call at t=25 starts a new one. A
  /// check still running is reused even after it expires.
  /// </summary>
  private Task<bool> CurrentVersion() { if (officialCheck == null || (officialCheck.IsCompleted && DateTime.UtcNow >= checkExpires)) { checkExpires = DateTime.UtcNow.AddSeconds(20); officialCheck = VerifyVersion(); } return officialCheck; }
  private async Task<bool> VerifyVersion() { try { Dictionary<string, string> health = await Health(); string version; return health != null && health.TryGetValue("version", out version) && version == catalog.version; } catch (Exception ex) { if (!IsConnectionError(ex)) throw; return false; } }
  private async Task<Dictionary<string, string>> Health() { byte[] bytes = await Read(official, new Uri(origin, "/api/health"), 8192, 2200); return json.Deserialize<Dictionary<string, string>>(Encoding.UTF8.GetString(bytes)); }
  /// <summary>
  /// Requires health "ok" to equal "1". The saved address is kept so LAN can be chosen again later.
  /// </summary>
  internal async Task SwitchToOfficial() { routeRevision++; try { Dictionary<string, string> health = await Health(); if (health == null || !health.ContainsKey("ok") || health["ok"] != "1") throw new InvalidDataException(); } catch (Exception ex) { if (!IsConnectionError(ex)) throw; throw new InvalidOperationException("正式站暂时无法连接，已保留当前线路。", ex); } Save("official", LastAddress); Mode = "official"; active = null; Diagnostic = null; Notify(); }

  private async Task<bool> CheckGateway(Uri gateway) {
    byte[] bytes = await Read(local, new Uri(gateway, "/api/lan-cache/info"), 8192, 1500); var cache = json.Deserialize<Dictionary<string, string>>(Encoding.UTF8.GetString(bytes));
    string hash, version; if (cache == null || !cache.TryGetValue("catalog", out hash) || hash != catalogHash || !cache.TryGetValue("version", out version) || version != catalog.version) return false;
    // The probe asset must download and verify, otherwise its exception propagates to Validate.
    await ReadAsset(gateway, catalog.assets[catalog.probe]); return true;
  }
  /// <summary>
  /// Assets are fetched by their hash and rejected unless length and digest match the catalog.
  /// </summary>
  private async Task<byte[]> ReadAsset(Uri gateway, Asset asset) { byte[] bytes = await Read(local, new Uri(gateway, "/assets/" + asset.sha256), asset.size, 2500); if (bytes.Length != asset.size || Hash(bytes) != asset.sha256) throw new InvalidDataException("Invalid LAN cache asset"); return bytes; }

  /// <summary>
  /// timeMs bounds the whole request, headers and body included.
  /// </summary>
  private static async Task<byte[]> Read(HttpClient http, Uri uri, int limit, int timeMs) {
    using (var timeout = new CancellationTokenSource(timeMs)) using (HttpResponseMessage response = await http.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, timeout.Token)) {
      if (!response.IsSuccessStatusCode) throw new UnexpectedResponse(response.StatusCode);
      // A declared oversize length fails early. Bodies without a declared length are checked in
      // the loop.
      long? length = response.Content.Headers.ContentLength; if (length > limit) throw new InvalidDataException();
      using (Stream stream = await response.Content.ReadAsStreamAsync()) using (MemoryStream data = new MemoryStream()) {
        // Racing each read against this task ends the read at the deadline even if the stream
        // ignores the token.
        byte[] buffer = new byte[65536]; Task cancelled = Task.Delay(Timeout.Infinite, timeout.Token);
        // Example: with limit 8192, 8000 bytes held and a 500-byte chunk, the total 8500 exceeds
        // the limit and the read throws.
        while (true) { Task<int> read = stream.ReadAsync(buffer, 0, buffer.Length, timeout.Token); Task done = await Task.WhenAny(read, cancelled); if (done != read) throw new OperationCanceledException(); int count = await read; if (count == 0) return data.ToArray(); if (data.Length + count > limit) throw new InvalidDataException(); data.Write(buffer, 0, count); }
      }
    }
  }
  private static bool TryPrivateGateway(string address, out Uri gateway) { IPAddress ip; if (!Uri.TryCreate((address ?? "").Trim(), UriKind.Absolute, out gateway) || (gateway.Scheme != Uri.UriSchemeHttp && gateway.Scheme != Uri.UriSchemeHttps) || gateway.AbsolutePath != "/" || gateway.Query != "" || gateway.Fragment != "" || gateway.UserInfo != "" || !IPAddress.TryParse(gateway.Host, out ip) || ip.AddressFamily != AddressFamily.InterNetwork) return false; byte[] bytes = ip.GetAddressBytes(); return bytes[0] == 127 || bytes[0] == 10 || (bytes[0] == 192 && bytes[1] == 168) || (bytes[0] == 172 && bytes[1] >= 16 && bytes[1] <= 31); }
  /// <summary>
  /// Writes a uniquely named temp file, then replaces or moves it into place, so a failed write
  /// leaves the old file intact. The finally block removes any leftover temp file.
  /// </summary>
  private void Save(string mode, string address) { string temp = preferenceFile + "." + Guid.NewGuid().ToString("N") + ".tmp"; try { Directory.CreateDirectory(Path.GetDirectoryName(preferenceFile)); File.WriteAllText(temp, json.Serialize(new Preference { mode = mode, address = address })); if (File.Exists(preferenceFile)) File.Replace(temp, preferenceFile, null); else File.Move(temp, preferenceFile); } catch (Exception ex) { if (!(ex is IOException) && !(ex is UnauthorizedAccessException)) throw; throw new InvalidOperationException("无法保存线路设置，已保留当前线路。", ex); } finally { try { File.Delete(temp); } catch (IOException) { } catch (UnauthorizedAccessException) { } } }
  /// <summary>
  /// Does nothing if another gateway has become active. Otherwise it clears the active gateway and
  /// allows a retry after 15 seconds.
  /// </summary>
  private void Pause(Uri gateway, string reason) { if (active != gateway) return; active = null; Diagnostic = reason; nextProbe = DateTime.UtcNow.AddSeconds(15); Notify(); }
  /// <summary>
  /// The status code is checked first. Then the inner exception chain is searched for a refused
  /// connection or TLS failure, and finally the outer type is mapped.
  /// </summary>
  private static string Explain(Exception error) { UnexpectedResponse status = error as UnexpectedResponse; if (status != null) return status.Status == HttpStatusCode.NotFound ? "地址可达，但缓存服务未就绪" : "缓存服务返回 HTTP " + (int)status.Status; for (Exception item = error; item != null; item = item.InnerException) { SocketException socket = item as SocketException; if (socket != null && socket.SocketErrorCode == SocketError.ConnectionRefused) return "地址可达，但缓存端口未监听"; WebException web = item as WebException; if (web != null && (web.Status == WebExceptionStatus.TrustFailure || web.Status == WebExceptionStatus.SecureChannelFailure)) return "局域网 HTTPS 证书校验未通过"; } if (error is InvalidDataException) return "缓存资源校验失败"; if (error is OperationCanceledException) return "局域网地址响应超时"; return "当前网络无法连接局域网缓存"; }
  private void Notify() { if (Changed != null) Changed(); }
  /// <summary>
  /// The same broad set of exception types is treated as recoverable everywhere it is used,
  /// including argument and state errors.
  /// </summary>
  private static bool IsConnectionError(Exception ex) { return ex is HttpRequestException || ex is OperationCanceledException || ex is IOException || ex is InvalidDataException || ex is ArgumentException || ex is InvalidOperationException; }
  private static string Hash(byte[] bytes) { using (SHA256 alg = SHA256.Create()) return BitConverter.ToString(alg.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant(); }
}
