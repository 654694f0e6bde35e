using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;

namespace GameNavigator.Setup;

internal static partial class SetupPackageDownload
{
    /// <summary>
    /// Tries the sources in order. A source that fails in transport or stalls is left for the
    /// next, on the other address family; the last source's failure is thrown. A partial file
    /// whose .source names the same source is resumed with a Range request. No ConfigureAwait:
    /// progress updates the window from its own thread.
    /// </summary>
    private static async Task DownloadCoreAsync(
        HttpClient client, IReadOnlyList<Uri> sources, string path, long size,
        string sha256, CancellationToken cancellation, Action<long>? progress,
        TimeSpan? headerTimeout, TimeSpan? stallTimeout)
    {
        for (var index = 0; ; index++)
        {
            try
            {
                await DownloadSourceAsync(client, sources[index], path, size, cancellation, progress,
                    headerTimeout ?? HeaderTimeout, stallTimeout ?? ReadStallTimeout);
                break;
            }
            catch (Exception exception) when (index < sources.Count - 1
                && !cancellation.IsCancellationRequested
                && SetupHttpTransport.IsTransientTransport(exception))
            {
                SetupHttpTransport.AdvancePreferredFamily(client);
            }
        }
        string actual;
        using (var package = File.OpenRead(path))
            actual = Convert.ToHexString(await SHA256.HashDataAsync(package, cancellation));
        if (!actual.Equals(sha256, StringComparison.OrdinalIgnoreCase))
        {
            DeletePartial(path);
            throw new InvalidDataException("The Play package failed its integrity check.");
        }
    }

    private static async Task DownloadSourceAsync(
        HttpClient client, Uri source, string path, long size, CancellationToken cancellation,
        Action<long>? progress, TimeSpan headerTimeout, TimeSpan stallTimeout)
    {
        var held = File.Exists(path) ? new FileInfo(path).Length : 0;
        var resume = held > 0 && held < size && File.Exists(path + ".source")
            && File.ReadAllText(path + ".source") == source.AbsoluteUri;
        // The client is shared, so the Range header stands only for this request.
        if (resume) client.DefaultRequestHeaders.Range = new RangeHeaderValue(held, null);
        HttpResponseMessage opened;
        try
        {
            opened = await SetupHttpTransport.OpenPackageAsync(client, source, null, cancellation, headerTimeout);
        }
        finally
        {
            client.DefaultRequestHeaders.Range = null;
        }
        using var response = opened;
        // A 206 from the asked offset appends; a 200 starts the file again.
        var append = resume && response.StatusCode == HttpStatusCode.PartialContent
            && response.Content.Headers.ContentRange?.From == held;
        if (!append && response.StatusCode == HttpStatusCode.PartialContent)
            throw new InvalidDataException("Unexpected partial package response.");
        if (!append) held = 0;
        if (held + response.Content.Headers.ContentLength > size)
            throw new InvalidDataException("Oversized package.");
        await File.WriteAllTextAsync(path + ".source", source.AbsoluteUri, cancellation);
        await using var output = new FileStream(path, append ? FileMode.Append : FileMode.Create, FileAccess.Write, FileShare.None);
        await using var body = await response.Content.ReadAsStreamAsync(cancellation);
        using var stall = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        var buffer = new byte[81920];
        while (true)
        {
            int read;
            // Each read gets the whole stall time again.
            stall.CancelAfter(stallTimeout);
            try
            {
                read = await body.ReadAsync(buffer, stall.Token);
            }
            catch (OperationCanceledException) when (!cancellation.IsCancellationRequested)
            {
                throw new IOException("Package body interrupted: nothing arrived for " + stallTimeout + ".");
            }
            catch (IOException exception)
            {
                throw new IOException("Download ended before the whole package arrived.", exception);
            }
            if (read == 0) break;
            if (held + read > size) throw new InvalidDataException("Oversized package.");
            await output.WriteAsync(buffer.AsMemory(0, read), cancellation);
            held += read;
            progress?.Invoke(held);
        }
        if (held < size) throw new IOException("Download ended before the whole package arrived.");
    }
}
