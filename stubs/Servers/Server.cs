// The site and LAN cache stand-ins: small HTTP servers on 127.0.0.1.
//   mono Servers.exe site PORT STATIC_FOLDER VERSION
//   mono Servers.exe lan PORT CATALOG_FILE FOLDER
using System;
using System.Net;
using System.Threading;

public abstract class Server
{
    private readonly HttpListener listener = new HttpListener();
    protected readonly int Port;

    protected Server(int port) { Port = port; listener.Prefixes.Add("http://127.0.0.1:" + port + "/"); }

    public void Start() { listener.Start(); Listen(); }

    private async void Listen()
    {
        while (true)
        {
            var context = await listener.GetContextAsync().ConfigureAwait(false);
            using (var response = context.Response)
            {
                string type; byte[] body;
                response.StatusCode = Answer(context.Request.Url.AbsolutePath, out type, out body);
                response.ContentType = type; response.ContentLength64 = body.Length;
                response.OutputStream.Write(body, 0, body.Length);
            }
        }
    }

    protected abstract int Answer(string path, out string type, out byte[] body);

    private static void Main(string[] args)
    {
        if (args.Length != 4 || (args[0] != "site" && args[0] != "lan")) { Console.Error.WriteLine("usage: Servers.exe site PORT STATIC_FOLDER VERSION | lan PORT CATALOG_FILE FOLDER"); Environment.Exit(2); }
        var port = int.Parse(args[1]);
        (args[0] == "site" ? (Server)new Site(port, args[2], args[3]) : new LanCache(port, args[2], args[3])).Start();
        Console.WriteLine(args[0] + " stand-in on http://127.0.0.1:" + port + "/");
        Thread.Sleep(Timeout.Infinite);
    }
}
