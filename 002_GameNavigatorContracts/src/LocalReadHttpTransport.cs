/*
 * Sends HTTP requests through one of two inner handlers and lets responses choose which one later
 * requests use. A response carrying exactly one policy header value of "ipv6-first" or "current"
 * sets a shared flag, and every following request goes through the matching handler. The flag is
 * read and written with Volatile because concurrent sends may race on it. The default handlers
 * differ only in how they connect: the IPv6 one resolves the host itself, orders IPv6 addresses
 * first and tries them in turn.
 */
using System.Net;
using System.Net.Http;
using System.Net.Sockets;

namespace GameNavigator.Contracts;

public sealed class LocalReadHttpTransport : DelegatingHandler
{
    public const string PolicyHeader = "X-GN-Address-Policy";

    /// <summary>
    /// Wraps the second handler, while the base class holds the first as its inner handler; Dispose
    /// releases both.
    /// </summary>
    private readonly HttpMessageInvoker _ipv6;
    /// <summary>
    /// A value of 1 routes sends to _ipv6 and 0 to the inner handler. It starts at 0, so requests
    /// use the inner handler until a policy header says otherwise.
    /// </summary>
    private int _preferIpv6;

    public LocalReadHttpTransport()
        : this(CreateHandler(false), CreateHandler(true))
    {
    }

    public LocalReadHttpTransport(HttpMessageHandler current, HttpMessageHandler ipv6)
        : base(current)
    {
        _ipv6 = new HttpMessageInvoker(ipv6);
    }

    public bool PreferIpv6 => Volatile.Read(ref _preferIpv6) == 1;

    protected override async Task<HttpResponseMessage> SendAsync(
        HttpRequestMessage request,
        CancellationToken cancellationToken)
    {
        var response = PreferIpv6
            ? await _ipv6.SendAsync(request, cancellationToken)
            : await base.SendAsync(request, cancellationToken);
        // The policy changes only for a response whose request URI matches the one sent. Otherwise
        // the flag keeps its current value.
        if (response.RequestMessage?.RequestUri == request.RequestUri
            && response.Headers.TryGetValues(PolicyHeader, out var values))
        {
            var state = values.ToArray();
            if (state.Length == 1 && state[0] is "ipv6-first" or "current")
            {
                Volatile.Write(ref _preferIpv6, state[0] == "ipv6-first" ? 1 : 0);
            }
        }

        return response;
    }

    /// <summary>
    /// OrderBy is stable, so IPv6 addresses move ahead while each family keeps its DNS order: [v4a,
    /// v6a, v4b] becomes [v6a, v4a, v4b].
    /// </summary>
    public static IEnumerable<IPAddress> OrderAddresses(IEnumerable<IPAddress> addresses) =>
        addresses.OrderBy(address => address.AddressFamily == AddressFamily.InterNetworkV6 ? 0 : 1);

    private static SocketsHttpHandler CreateHandler(bool preferIpv6)
    {
        var handler = new SocketsHttpHandler
        {
            AllowAutoRedirect = false,
            PooledConnectionLifetime = TimeSpan.FromMinutes(10),
            PooledConnectionIdleTimeout = TimeSpan.FromMinutes(5),
        };
        if (preferIpv6)
        {
            handler.ConnectCallback = async (context, cancellationToken) =>
            {
                var addresses = OrderAddresses(await Dns.GetHostAddressesAsync(
                    context.DnsEndPoint.Host,
                    cancellationToken)).ToArray();
                for (var index = 0; index < addresses.Length; index++)
                {
                    var socket = new Socket(
                        addresses[index].AddressFamily,
                        SocketType.Stream,
                        ProtocolType.Tcp)
                    {
                        NoDelay = true,
                    };
                    using var attempt = CancellationTokenSource.CreateLinkedTokenSource(
                        cancellationToken);
                    // Each address except the last gets 600 ms before the loop moves on; the last
                    // waits only on the caller's token.
                    if (index + 1 < addresses.Length)
                    {
                        attempt.CancelAfter(TimeSpan.FromMilliseconds(600));
                    }

                    try
                    {
                        await socket.ConnectAsync(
                            new IPEndPoint(addresses[index], context.DnsEndPoint.Port),
                            attempt.Token);
                        return new NetworkStream(socket, ownsSocket: true);
                    }
                    catch (Exception error) when (
                        error is SocketException or OperationCanceledException)
                    {
                        socket.Dispose();
                        // A caller cancellation ends the whole connect instead of moving to the
                        // next address.
                        cancellationToken.ThrowIfCancellationRequested();
                        if (index + 1 == addresses.Length)
                        {
                            throw;
                        }
                    }
                }

                // Reached only when DNS returns no addresses.
                throw new SocketException((int)SocketError.HostNotFound);
            };
        }

        return handler;
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _ipv6.Dispose();
        }

        base.Dispose(disposing);
    }
}
