// Stand-in for the site: the official site and the preview server that --preview=PORT points at.
// It serves /canvas, /static/ files from a folder, and /api/health with the version it is given.
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Web;
using System.Web.Script.Serialization;

public sealed class Site : Server
{
    private readonly string folder;
    private readonly string health;

    public Site(int port, string folder, string version) : base(port)
    {
        this.folder = folder;
        health = new JavaScriptSerializer().Serialize(new Dictionary<string, string> { { "ok", "1" }, { "version", version } });
    }

    protected override int Answer(string path, out string type, out byte[] body)
    {
        type = "text/html; charset=utf-8"; body = new byte[0];
        if (path == "/canvas") body = Encoding.UTF8.GetBytes("<!DOCTYPE html>\n<html><head><meta charset=\"utf-8\"><title>canvas</title><script src=\"/static/photocraft/editor.js\"></script></head>\n<body><img src=\"/static/game/tiles.svg\" alt=\"\">\n<a href=\"/canvas?window=new\" target=\"_blank\">new window</a>\n<a href=\"http://localhost:" + Port + "/canvas\">other origin</a></body></html>\n");
        else if (path == "/api/health") { type = "application/json"; body = Encoding.UTF8.GetBytes(health); }
        else if (path.StartsWith("/static/") && File.Exists(Path.Combine(folder, path.Substring(8)))) { type = MimeMapping.GetMimeMapping(path); body = File.ReadAllBytes(Path.Combine(folder, path.Substring(8))); }
        else return 404;
        return 200;
    }
}
