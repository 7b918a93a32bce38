// Stand-in for the LAN cache service. At start it hashes the connection catalog file and indexes a
// folder's files by their SHA-256; a file's bytes are read when it is asked for.
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

public sealed class LanCache : Server
{
    private readonly Dictionary<string, string> files = new Dictionary<string, string>();
    private readonly string info;

    public LanCache(int port, string catalog, string folder) : base(port)
    {
        var json = new JavaScriptSerializer(); var bytes = File.ReadAllBytes(catalog);
        var version = (string)json.Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(bytes))["version"];
        info = json.Serialize(new Dictionary<string, string> { { "catalog", Hash(bytes) }, { "version", version } });
        foreach (var file in Directory.GetFiles(folder, "*", SearchOption.AllDirectories)) files[Hash(File.ReadAllBytes(file))] = file;
    }

    protected override int Answer(string path, out string type, out byte[] body)
    {
        string file; type = "application/json"; body = new byte[0];
        if (path == "/api/lan-cache/info") body = Encoding.UTF8.GetBytes(info);
        else if (path.StartsWith("/assets/") && files.TryGetValue(path.Substring(8), out file)) { type = "application/octet-stream"; body = File.ReadAllBytes(file); }
        else return 404;
        return 200;
    }

    private static string Hash(byte[] bytes) { using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant(); }
}
