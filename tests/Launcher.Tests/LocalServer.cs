using System.Net;
using System.Net.Sockets;
using System.Text;

// Test helper: serves HTTP on 127.0.0.1, answering each request with the handler's status and body.
public sealed class LocalServer : IDisposable
{
    private readonly HttpListener _listener = new();

    public string Url { get; }

    public LocalServer(Func<HttpListenerRequest, (int status, byte[] body)> handler)
    {
        Url = $"http://127.0.0.1:{FreePort()}/";
        _listener.Prefixes.Add(Url);
        _listener.Start();
        _ = Task.Run(async () =>
        {
            while (_listener.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = await _listener.GetContextAsync(); } catch { return; }
                var (status, body) = handler(ctx.Request);
                ctx.Response.StatusCode = status;
                ctx.Response.ContentLength64 = body.Length;
                await ctx.Response.OutputStream.WriteAsync(body);
                ctx.Response.Close();
            }
        });
    }

    public LocalServer(Func<HttpListenerRequest, (int status, string body)> handler)
        : this(r => { var (s, b) = handler(r); return (s, Encoding.UTF8.GetBytes(b)); }) { }

    public static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    public void Dispose() => _listener.Close();
}
