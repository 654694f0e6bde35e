/*
 * Provides the HTTP layer for setup: clients whose handler can swap its socket pool, size-capped
 * manifest reads, a one-retry wrapper that alternates IPv4 and IPv6, and a timed package download.
 * CreateClient stores each client's SetupConnectionState in a weak table. That table is how the
 * static helpers reach per-client state, so clients made elsewhere get no family switching.
 * RetryAsync stamps Attempt before each request, and the ConnectCallback reads it through
 * SelectFamily to choose a family. Under "ipv6-first", BeginPackage starts an IPv6 time cap whose
 * expiry forces IPv4.
 */
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Runtime.CompilerServices;

namespace GameNavigator.Setup;

internal static class SetupHttpTransport
{
    /// <summary>
    /// The default deadline for a single request attempt, not for a whole retry sequence.
    /// </summary>
    internal static readonly TimeSpan RequestDeadline = TimeSpan.FromSeconds(20);
    internal static readonly TimeSpan PackageBudget = TimeSpan.FromMinutes(15);
    /// <summary>
    /// The handler is keyed weakly by client, so an entry goes away with its client and no removal
    /// call is needed.
    /// </summary>
    private static readonly ConditionalWeakTable<HttpClient, SetupConnectionState> Handlers =
        new();

    internal const int MaximumManifestBytes = 64 * 1024;

    /// <summary>
    /// Half the remaining time, capped at 30 seconds: a 15 minute budget gives 30 s, 40 s gives 20
    /// s, and zero or negative gives zero.
    /// </summary>
    internal static TimeSpan Ipv6Budget(TimeSpan remaining) =>
        remaining <= TimeSpan.Zero ? TimeSpan.Zero :
        TimeSpan.FromTicks(Math.Min(TimeSpan.FromSeconds(30).Ticks, remaining.Ticks / 2));

    internal static HttpClient CreateClient()
    {
        var state = new SetupConnectionState();
        // The client owns and disposes the handler. Its own timeout is disabled because RetryAsync
        // and DownloadAsync enforce deadlines through cancellation tokens.
        var client = new HttpClient(state, true)
        {
            Timeout = Timeout.InfiniteTimeSpan,
        };
        Handlers.Add(client, state);
        return client;
    }

    /// <summary>
    /// Walks the InnerException chain and stops at the first exception that decides the outcome.
    /// </summary>
    internal static bool IsTransientTransport(Exception exception)
    {
        for (var current = exception; current != null; current = current.InnerException!)
        {
            if (current is OperationCanceledException or IOException or SocketException)
                return true;
            // A status-bearing failure, such as a 404 raised by EnsureSuccessStatusCode, is final
            // unless it is 408, 502, 503 or 504.
            if (current is HttpRequestException { StatusCode: { } status }
                && status is not (HttpStatusCode.RequestTimeout
                    or HttpStatusCode.BadGateway or HttpStatusCode.ServiceUnavailable
                    or HttpStatusCode.GatewayTimeout))
                return false;
            // This is reached only for a request exception with no status, or with one of the four
            // retryable statuses.
            if (current is HttpRequestException)
                return true;
        }
        return false;
    }

    internal static void AdvancePreferredFamily(HttpClient client)
    {
        if (!Handlers.TryGetValue(client, out var state))
            return;
        // Moves one step past the current attempt, so the parity used by ChooseFamily flips and
        // later requests start on the other family.
        state.PreferredAttempt = state.Attempt + 1;
        state.Attempt = state.PreferredAttempt;
        // Pooled connections already use the old family, so the pool is replaced for the switch to
        // take effect.
        state.ReplaceConnections();
    }

    internal static void BeginPackage(HttpClient client, TimeSpan budget)
    {
        if (!Handlers.TryGetValue(client, out var state))
            return;
        // Re-arms the IPv6 cap for a new package and clears the first-connection time and the IPv4
        // flag from any earlier package.
        state.InitialIpv6Budget = Ipv6Budget(budget);
        state.Ipv6ConnectedAt = null;
        state.Ipv4Attempted = false;
        state.ReplaceConnections();
    }

    internal static bool TryGetHandler(HttpClient client, out SetupConnectionState state) =>
        Handlers.TryGetValue(client, out state!);

    internal static Task<byte[]> ReadManifestAsync(
        HttpClient client, Uri uri, Action? retrying, CancellationToken cancellation,
        TimeSpan? deadline = null) =>
        RetryAsync(client, async token =>
        {
            using var response = await client.GetAsync(
                uri, HttpCompletionOption.ResponseHeadersRead, token);
            response.EnsureSuccessStatusCode();
            // Content-Length is checked up front, but the loop below also counts bytes, because
            // the header may be absent or understate the body.
            if (response.Content.Headers.ContentLength > MaximumManifestBytes)
                throw new InvalidDataException("Oversized release manifest.");
            await using var input = await response.Content.ReadAsStreamAsync(token);
            using var output = new MemoryStream();
            var buffer = new byte[4096];
            while (true)
            {
                var read = await input.ReadAsync(buffer, token);
                if (read == 0) break;
                // Exactly 65,536 bytes is accepted; a single byte more throws, and
                // InvalidDataException is not treated as transient, so it is not retried.
                if (output.Length + read > MaximumManifestBytes)
                    throw new InvalidDataException("Oversized release manifest.");
                output.Write(buffer, 0, read);
            }
            return output.ToArray();
        }, retrying, cancellation, deadline);

    /// <summary>
    /// Works like ReadManifestAsync, except a 404 comes back as a status with an empty body instead
    /// of an exception.
    /// </summary>
    internal static Task<(int Status, byte[] Body)> TryReadAsync(
        HttpClient client, Uri uri, Action? retrying, CancellationToken cancellation,
        TimeSpan? deadline = null) =>
        RetryAsync(client, async token =>
        {
            using var response = await client.GetAsync(
                uri, HttpCompletionOption.ResponseHeadersRead, token);
            var status = (int)response.StatusCode;
            if (status == (int)HttpStatusCode.NotFound)
                return (status, Array.Empty<byte>());
            response.EnsureSuccessStatusCode();
            if (response.Content.Headers.ContentLength > MaximumManifestBytes)
                throw new InvalidDataException("Oversized release manifest.");
            await using var input = await response.Content.ReadAsStreamAsync(token);
            using var output = new MemoryStream();
            var buffer = new byte[4096];
            while (true)
            {
                var read = await input.ReadAsync(buffer, token);
                if (read == 0) break;
                if (output.Length + read > MaximumManifestBytes)
                    throw new InvalidDataException("Oversized release manifest.");
                output.Write(buffer, 0, read);
            }
            return (status, output.ToArray());
        }, retrying, cancellation, deadline);

    /// <summary>
    /// On success the caller owns the returned response and must dispose it. Only the headers have
    /// been read at this point.
    /// </summary>
    internal static Task<HttpResponseMessage> OpenPackageAsync(
        HttpClient client, Uri uri, Action? retrying, CancellationToken cancellation,
        TimeSpan? deadline = null) =>
        RetryAsync(client, async token =>
        {
            var response = await client.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, token);
            try
            {
                response.EnsureSuccessStatusCode();
                return response;
            }
            catch
            {
                // If the status check fails, the response is released here, because it is never
                // handed to the caller.
                response.Dispose();
                throw;
            }
        }, retrying, cancellation, deadline);

    internal static void UseAddressPolicy(HttpClient client, string addressPolicy)
    {
        if (!Handlers.TryGetValue(client, out var state)) return;
        // Any value other than exactly "ipv6-first", including null, becomes "current".
        var normalized = string.Equals(addressPolicy, "ipv6-first",
            StringComparison.Ordinal)
            ? "ipv6-first" : "current";
        // Reapplying the same policy is a no-op, so counters and pooled connections survive
        // repeated calls.
        if (string.Equals(state.AddressPolicy, normalized, StringComparison.Ordinal)) return;
        state.AddressPolicy = normalized;
        // A policy change resets the family rotation and the IPv6 timing, and drops connections
        // opened under the old policy.
        state.PreferredAttempt = 0;
        state.Attempt = 0;
        state.Ipv6ConnectedAt = null;
        state.Ipv4Attempted = false;
        state.ReplaceConnections();
    }

    private static async Task<T> RetryAsync<T>(
        HttpClient client, Func<CancellationToken, Task<T>> action, Action? retrying,
        CancellationToken cancellation, TimeSpan? deadline)
    {
        Handlers.TryGetValue(client, out var sockets);
        // Every attempt is offset from the last attempt that succeeded, so a family that worked
        // once is tried first next time.
        var preferred = sockets?.PreferredAttempt ?? 0;
        // The loop runs at most twice, because the catch filter admits a retry only when attempt
        // is 0.
        for (var attempt = 0; ; attempt++)
        {
            cancellation.ThrowIfCancellationRequested();
            if (sockets is not null)
                sockets.Attempt = preferred + attempt;
            using var request = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
            // Each attempt gets its own deadline, linked to the caller's token, so that a timeout
            // is indistinguishable from any other cancellation.
            request.CancelAfter(deadline ?? RequestDeadline);
            try
            {
                var result = await action(request.Token);
                // The successful offset is remembered. For example, if attempt 0 (IPv4 under
                // "current") fails and attempt 1 (IPv6) works, PreferredAttempt becomes 1.
                if (sockets is not null)
                    sockets.PreferredAttempt = preferred + attempt;
                return result;
            }
            catch (Exception exception) when (attempt == 0
                && !cancellation.IsCancellationRequested
                && IsTransientTransport(exception))
            {
                // Fresh connections are required, because otherwise the retry could reuse a pooled
                // socket of the family that just failed.
                sockets?.ReplaceConnections();
                retrying?.Invoke();
            }
        }
    }

    internal static AddressFamily ChooseFamily(int attempt, bool hasIPv4, bool hasIPv6,
        string? addressPolicy = null)
    {
        // No address in either family means the host cannot be reached, reported as the socket
        // error a failed lookup would give.
        if (!hasIPv4 && !hasIPv6) throw new SocketException((int)SocketError.HostNotFound);
        var ipv6First = string.Equals(addressPolicy, "ipv6-first",
            StringComparison.Ordinal);
        // Under "current", even attempts prefer IPv4 and odd ones IPv6; "ipv6-first" reverses
        // this. The preferred family is used only if it resolved, otherwise the other one is.
        return (ipv6First ? (attempt & 1) == 0 : (attempt & 1) == 1)
            ? hasIPv6 ? AddressFamily.InterNetworkV6 : AddressFamily.InterNetwork
            : hasIPv4 ? AddressFamily.InterNetwork : AddressFamily.InterNetworkV6;
    }
}

/// <summary>
/// Acts as the client's outer handler and forwards every request to a SocketsHttpHandler that
/// ReplaceConnections can swap out, so the connection pool resets without replacing the HttpClient.
/// </summary>
internal sealed class SetupConnectionState : HttpMessageHandler
{
    private HttpMessageInvoker _invoker;
    private SocketsHttpHandler _sockets;

    internal int Attempt { get; set; }
    internal int PreferredAttempt { get; set; }
    internal string AddressPolicy { get; set; } = "current";
    internal TimeSpan InitialIpv6Budget { get; set; } =
        SetupHttpTransport.Ipv6Budget(SetupHttpTransport.PackageBudget);
    internal long? Ipv6ConnectedAt { get; set; }
    internal bool Ipv4Attempted { get; set; }
    internal SocketsHttpHandler Handler => _sockets;
    internal Func<string, AddressFamily, CancellationToken, Task<IPAddress[]>>?
        ResolveOverride { get; set; }
    internal Func<IPAddress, int, CancellationToken, Task<Stream>>? ConnectOverride { get; set; }

    internal SetupConnectionState()
    {
        _sockets = CreateSockets();
        _invoker = new HttpMessageInvoker(_sockets, true);
    }

    /// <summary>
    /// The new invoker is installed before the old one is disposed, so SendAsync never sees a
    /// disposed field.
    /// </summary>
    internal void ReplaceConnections()
    {
        var previous = _invoker;
        _sockets = CreateSockets();
        _invoker = new HttpMessageInvoker(_sockets, true);
        previous.Dispose();
    }

    protected override Task<HttpResponseMessage> SendAsync(
        HttpRequestMessage request, CancellationToken cancellationToken) =>
        _invoker.SendAsync(request, cancellationToken);

    protected override void Dispose(bool disposing)
    {
        if (disposing) _invoker.Dispose();
        base.Dispose(disposing);
    }

    /// <summary>
    /// Redirects are refused and connect attempts time out after 8 seconds. Response headers are
    /// capped at 16 KB, since this property is counted in kilobytes.
    /// </summary>
    private SocketsHttpHandler CreateSockets() => new()
    {
        AllowAutoRedirect = false,
        UseProxy = true,
        ConnectTimeout = TimeSpan.FromSeconds(8),
        MaxResponseHeadersLength = 16,
        ConnectCallback = ConnectAsync,
    };

    private async ValueTask<Stream> ConnectAsync(
        SocketsHttpConnectionContext context, CancellationToken cancellation)
    {
        var host = context.DnsEndPoint.Host;
        // Both families are resolved on every connection, because SelectFamily needs to know which
        // of them exist.
        var ipv4 = await ResolveAsync(host, AddressFamily.InterNetwork, cancellation);
        var ipv6 = await ResolveAsync(host, AddressFamily.InterNetworkV6, cancellation);
        var family = SelectFamily(ipv4.Length != 0, ipv6.Length != 0);
        var addresses = family == AddressFamily.InterNetwork ? ipv4 : ipv6;
        if (addresses.Length == 0) throw new SocketException((int)SocketError.HostNotFound);
        // Once IPv4 has been used, the stream below is no longer wrapped and SelectFamily stops
        // forcing a switch.
        if (family == AddressFamily.InterNetwork) Ipv4Attempted = true;
        // The override receives only the first address; the built-in path tries each address in
        // turn.
        var stream = ConnectOverride is { } connect
            ? await connect(addresses[0], context.DnsEndPoint.Port, cancellation)
            : await ConnectTcpAsync(addresses, context.DnsEndPoint.Port, cancellation);
        // The IPv6 cap applies only when IPv6 was chosen under "ipv6-first", IPv4 exists as a
        // fallback, and IPv4 has not yet been tried.
        if (family != AddressFamily.InterNetworkV6 || ipv4.Length == 0 || Ipv4Attempted
            || !string.Equals(AddressPolicy, "ipv6-first", StringComparison.Ordinal))
            return stream;
        // The start time is set once and shared, so reconnecting over IPv6 does not restart the
        // cap.
        Ipv6ConnectedAt ??= TimeProvider.System.GetTimestamp();
        return new Ipv6BudgetStream(stream, Ipv6ConnectedAt.Value, InitialIpv6Budget);
    }

    /// <summary>
    /// With a 30 s cap and IPv6 first connected at t=0, any new connection from t=30 s onward uses
    /// IPv4, even when the attempt's parity would pick IPv6.
    /// </summary>
    internal AddressFamily SelectFamily(bool hasIPv4, bool hasIPv6)
    {
        var selected = SetupHttpTransport.ChooseFamily(Attempt, hasIPv4, hasIPv6, AddressPolicy);
        return selected == AddressFamily.InterNetworkV6
            && hasIPv4
            && !Ipv4Attempted
            && string.Equals(AddressPolicy, "ipv6-first", StringComparison.Ordinal)
            && Ipv6ConnectedAt is { } started
            && TimeProvider.System.GetElapsedTime(started) >= InitialIpv6Budget
                ? AddressFamily.InterNetwork : selected;
    }

    private async Task<IPAddress[]> ResolveAsync(
        string host, AddressFamily family, CancellationToken cancellation)
    {
        try
        {
            var addresses = ResolveOverride is { } resolve
                ? await resolve(host, family, cancellation)
                : await Dns.GetHostAddressesAsync(host, family, cancellation);
            // Results are filtered to the requested family, because a resolver can still return
            // addresses of the other one.
            return [.. addresses.Where(address => address.AddressFamily == family)];
        }
        catch (SocketException)
        {
            // A failed lookup counts as that family having no addresses, so the other family can
            // still be used.
            return [];
        }
        catch (ArgumentException)
        {
            return [];
        }
    }

    /// <summary>
    /// Addresses are tried one at a time, in the order the resolver returned them.
    /// </summary>
    private static async Task<Stream> ConnectTcpAsync(
        IPAddress[] addresses, int port, CancellationToken cancellation)
    {
        Exception? failure = null;
        foreach (var address in addresses)
        {
            var socket = new Socket(address.AddressFamily, SocketType.Stream,
                ProtocolType.Tcp) { NoDelay = true };
            try
            {
                await socket.ConnectAsync(address, port, cancellation);
                // The NetworkStream owns the socket and closes it when disposed.
                return new NetworkStream(socket, true);
            }
            catch (Exception exception) when (exception is SocketException
                or OperationCanceledException)
            {
                socket.Dispose();
                failure = exception;
                // Caller cancellation stops the scan at once; any other failure moves on to the
                // next address.
                if (cancellation.IsCancellationRequested) throw;
            }
        }
        // This throws the last failure seen, or HostUnreachable if there were no addresses to try.
        throw failure ?? new SocketException((int)SocketError.HostUnreachable);
    }
}

/// <summary>
/// Forwards everything to the inner stream, but the reads and writes it overrides throw IOException
/// once the budget has passed since started. IsTransientTransport treats that IOException as
/// retryable.
/// </summary>
internal sealed class Ipv6BudgetStream(Stream inner, long started, TimeSpan budget)
    : Stream
{
    public override bool CanRead => inner.CanRead;
    public override bool CanSeek => inner.CanSeek;
    public override bool CanWrite => inner.CanWrite;
    public override long Length => inner.Length;
    public override long Position { get => inner.Position; set => inner.Position = value; }
    public override void Flush() => inner.Flush();
    public override long Seek(long offset, SeekOrigin origin) => inner.Seek(offset, origin);
    public override void SetLength(long value) => inner.SetLength(value);
    public override int Read(byte[] buffer, int offset, int count)
    {
        ExpireIfDue();
        return inner.Read(buffer, offset, count);
    }
    public override ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken cancellationToken = default)
    {
        ExpireIfDue();
        return inner.ReadAsync(buffer, cancellationToken);
    }
    public override void Write(byte[] buffer, int offset, int count)
    {
        ExpireIfDue();
        inner.Write(buffer, offset, count);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) inner.Dispose();
        base.Dispose(disposing);
    }

    private void ExpireIfDue()
    {
        if (TimeProvider.System.GetElapsedTime(started) >= budget)
            throw new IOException("IPv6 package attempt reached its time cap.");
    }
}

internal static partial class SetupPackageDownload
{
    /// <summary>
    /// The overall package deadline, plus defaults for the waits passed to DownloadCoreAsync.
    /// </summary>
    internal static readonly TimeSpan TotalTimeout = TimeSpan.FromMinutes(15);
    internal static readonly TimeSpan HeaderTimeout = TimeSpan.FromSeconds(60);
    internal static readonly TimeSpan ReadStallTimeout = TimeSpan.FromSeconds(45);

    internal static IReadOnlyList<Uri> Sources(System.Text.Json.JsonElement manifest, Uri fallback)
    {
        var sources = new List<Uri>();
        if (manifest.TryGetProperty("sources", out var values)
            && values.ValueKind == System.Text.Json.JsonValueKind.Array)
            foreach (var value in values.EnumerateArray())
                if (value.ValueKind == System.Text.Json.JsonValueKind.Object
                    && value.TryGetProperty("url", out var url)
                    && url.ValueKind == System.Text.Json.JsonValueKind.String
                    && Uri.TryCreate(url.GetString(), UriKind.Absolute, out var source)
                    && source.Scheme == Uri.UriSchemeHttps
                    && string.IsNullOrEmpty(source.UserInfo)
                    && !sources.Contains(source))
                    sources.Add(source);
        // The fallback is used only when the manifest gives no usable source.
        if (sources.Count == 0) sources.Add(fallback);
        return sources;
    }

    internal static async Task DownloadAsync(
        HttpClient client, IReadOnlyList<Uri> sources, string path, long size,
        string sha256, CancellationToken cancellation,
        Action<long>? progress = null, TimeSpan? headerTimeout = null,
        TimeSpan? stallTimeout = null, TimeSpan? totalTimeout = null)
    {
        // The IPv6 cap is derived from the same total budget that bounds the whole download.
        SetupHttpTransport.BeginPackage(client, totalTimeout ?? TotalTimeout);
        using var budget = new CancellationTokenSource(totalTimeout ?? TotalTimeout);
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(
            cancellation, budget.Token);
        try
        {
            await DownloadCoreAsync(client, sources, path, size, sha256, linked.Token,
                progress, headerTimeout, stallTimeout);
            // Catches a budget or caller cancellation that lands just as the download finishes, so
            // it is not reported as success.
            linked.Token.ThrowIfCancellationRequested();
        }
        catch (OperationCanceledException) when (budget.IsCancellationRequested
            && !cancellation.IsCancellationRequested)
        {
            // A budget expiry surfaces as the download-timeout exception, and the partial file is
            // left in place.
            throw new SetupDownloadTimeoutException();
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
        {
            // Only caller cancellation deletes the partial file and its ".source" companion. Other
            // exceptions leave both files untouched.
            DeletePartial(path);
            throw;
        }
    }

    private static void DeletePartial(string path)
    {
        // File.Delete does not treat a missing file as an error, so this works even when nothing
        // was written.
        File.Delete(path);
        File.Delete(path + ".source");
    }

    internal static void PrepareSession(string directory, string version, string sha256)
    {
        // The hash is uppercased, so a change of letter case alone does not count as a different
        // package.
        var identity = version + "\n" + sha256.ToUpperInvariant();
        var identityPath = Path.Combine(directory, "package.identity");
        // An existing directory is wiped when its identity file is missing or differs. A matching
        // directory keeps its contents.
        if (Directory.Exists(directory)
            && (!File.Exists(identityPath) || File.ReadAllText(identityPath) != identity))
            Directory.Delete(directory, true);
        Directory.CreateDirectory(directory);
        File.WriteAllText(identityPath, identity);
    }
}
