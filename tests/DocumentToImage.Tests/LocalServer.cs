/*
 * A throwaway HTTP endpoint for tests. The constructor takes a free loopback port, starts the
 * listener, points the server URL variable at it and runs a background loop. Each request has its
 * path and body recorded and gets the fixed status and JSON body. Dispose stops the loop and
 * points the variable at a loopback address that does not answer, so create it before calling the
 * code under test.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace DocumentToImage.Tests;

/// <summary>
/// An HTTP listener on 127.0.0.1 that answers every request with one status and body, and that
/// AppInfo.ServerBaseUrl points at (through PAGE2IMAGE_SERVER_URL) while it lives.
/// </summary>
internal sealed class LocalServer : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly int _status;
    private readonly string _body;

    public string? LastPath { get; private set; }
    public string? LastBody { get; private set; }

    public LocalServer(int status, string body)
    {
        _status = status;
        _body = body;
        var url = $"http://127.0.0.1:{FreePort()}/";
        _listener.Prefixes.Add(url);
        _listener.Start();
        Environment.SetEnvironmentVariable("PAGE2IMAGE_SERVER_URL", url);
        _ = Task.Run(ServeAsync);
    }

    public static int FreePort()
    {
        // Port 0 makes the system choose a free port; the probe only reads that number and then
        // releases the port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext ctx;
            // Closing the listener in Dispose makes this call throw, and the loop ends there.
            try { ctx = await _listener.GetContextAsync(); }
            catch { return; }
            // Only the latest request is kept. Tests read these values after awaiting the call
            // that made the request.
            LastPath = ctx.Request.Url!.PathAndQuery;
            using (var reader = new StreamReader(ctx.Request.InputStream)) LastBody = await reader.ReadToEndAsync();
            var bytes = Encoding.UTF8.GetBytes(_body);
            ctx.Response.StatusCode = _status;
            ctx.Response.ContentType = "application/json";
            await ctx.Response.OutputStream.WriteAsync(bytes);
            // Closing the response sends it to the client.
            ctx.Response.Close();
        }
    }

    public void Dispose()
    {
        _listener.Close();
        Environment.SetEnvironmentVariable("PAGE2IMAGE_SERVER_URL", "http://127.0.0.1:9");
    }
}
