/*
 * Runs a throwaway HTTP server on loopback for tests. The constructor picks a free port, starts
 * the listener and accepts requests in a loop on a background task, handing each one to the
 * handler on a task of its own. Dispose closes the listener, which makes the pending accept throw
 * and ends the loop.
 */
using System.Net;
using System.Net.Sockets;

namespace Tests.BriveTraInfrastructure;

/// <summary>
/// An HttpListener on a free 127.0.0.1 port that hands every request to the test's handler.
/// </summary>
internal sealed class LocalListener : IDisposable
{
    private readonly HttpListener _listener = new();

    public LocalListener(Func<HttpListenerContext, Task> handler)
    {
        Port = FreePort();
        _listener.Prefixes.Add($"http://127.0.0.1:{Port}/");
        _listener.Start();
        _ = Task.Run(async () =>
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try { context = await _listener.GetContextAsync(); }
                catch (Exception) { return; }
                // Each request gets its own task, so a handler that holds a WebSocket open does
                // not stop the next request from being accepted.
                _ = Task.Run(() => handler(context));
            }
        });
    }

    public int Port { get; }
    public string HttpUrl => $"http://127.0.0.1:{Port}";
    public string WsUrl => $"ws://127.0.0.1:{Port}";

    /// <summary>
    /// Binding port 0 lets the OS choose a free port. The probe is then stopped so a caller can
    /// bind that port, or use it as one with nothing listening.
    /// </summary>
    public static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    public static async Task ReplyAsync(HttpListenerContext context, int status, string json)
    {
        var bytes = System.Text.Encoding.UTF8.GetBytes(json);
        context.Response.StatusCode = status;
        context.Response.ContentType = "application/json";
        await context.Response.OutputStream.WriteAsync(bytes);
        // Close ends the response and sends it, even when the body written was empty.
        context.Response.Close();
    }

    public void Dispose() => _listener.Close();
}
