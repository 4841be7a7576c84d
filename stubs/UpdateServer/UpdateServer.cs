/* Stand-in for the update server, not its code: a tiny HTTP server on 127.0.0.1 that answers the
   add-in's update check (GET <address>?version=1.2.3, with &count=1 when the installation asks to be
   counted) with the newest release it holds, as {"version":"...","download":"..."}, and counts the
   installations that ask to be counted. For a run: UpdateServer <version> [download address], then
   point the setting UpdateServer (HKCU\Software\AdvancedSurfaceTools) at the address it prints. */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

public sealed class UpdateServer : IDisposable
{
    readonly HttpListener _listener = new HttpListener();
    readonly string _answer;

    /// <summary>The address the setting points at.</summary>
    public string Url { get; }
    /// <summary>The installed versions that asked, in order.</summary>
    public List<string> Asked { get; } = new List<string>();
    /// <summary>The installations counted in the usage statistics.</summary>
    public int Counted;
    /// <summary>Set each time an answer has gone out.</summary>
    public AutoResetEvent Answered { get; } = new AutoResetEvent(false);

    public UpdateServer(string version, string download = null)
    {
        _answer = "{\"version\":\"" + version + "\",\"download\":"
            + (download == null ? "null" : "\"" + download + "\"") + "}";
        // a free port on this machine
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        Url = "http://127.0.0.1:" + port + "/update/";
        _listener.Prefixes.Add(Url);
        _listener.Start();
        new Thread(Serve) { IsBackground = true }.Start();
    }

    void Serve()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext c;
            try { c = _listener.GetContext(); }
            catch (Exception) { return; }   // stopped
            lock (Asked)
            {
                Asked.Add(c.Request.QueryString["version"]);
                if (c.Request.QueryString["count"] == "1") Counted++;
            }
            byte[] body = Encoding.UTF8.GetBytes(_answer);
            c.Response.ContentType = "application/json";
            c.Response.ContentLength64 = body.Length;
            c.Response.OutputStream.Write(body, 0, body.Length);
            c.Response.Close();
            Answered.Set();
        }
    }

    public void Dispose() => _listener.Close();

    static void Main(string[] args)
    {
        if (args.Length == 0) { Console.WriteLine("UpdateServer <version> [download address]"); return; }
        using (var server = new UpdateServer(args[0], args.Length > 1 ? args[1] : null))
        {
            Console.WriteLine(server.Url + "  (Enter stops)");
            // with no input to wait on (closed, or run in the background), it serves until stopped
            if (Console.ReadLine() == null) Thread.Sleep(Timeout.Infinite);
        }
    }
}
