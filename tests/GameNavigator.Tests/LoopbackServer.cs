using System.Net;
using System.Net.Sockets;

namespace GameNavigator.Tests;

/// <summary>
/// A small HTTP server on 127.0.0.1 for one test, standing in for the product's own servers.
/// </summary>
sealed class LoopbackServer : IDisposable
{
    readonly HttpListener listener = new();

    public Uri Address { get; }

    public LoopbackServer(Func<HttpListenerContext, Task> handle)
    {
        // FreePort picks a port, which is then used as the listener prefix.
        Address = new Uri($"http://127.0.0.1:{FreePort()}/");
        listener.Prefixes.Add(Address.ToString());
        listener.Start();
        _ = Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                // GetContextAsync throws once Dispose closes the listener, which ends the loop.
                try { context = await listener.GetContextAsync(); } catch (Exception) { return; }
                // Each request runs on its own task, so a stalling handler does not block new
                // connections.
                _ = Task.Run(async () =>
                {
                    // If the handler throws, the response is aborted rather than closed, so the
                    // client sees a broken connection.
                    try { await handle(context); context.Response.Close(); }
                    catch (Exception) { context.Response.Abort(); }
                });
            }
        });
    }

    internal static int FreePort()
    {
        // Port 0 lets the OS pick a free port, which is read back before the probe stops.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    public void Dispose() => listener.Close();
}
