/*
 * Tests SetupPackageDownload.DownloadAsync against a LoopbackServer serving 200,000 random bytes.
 * The tests check the final file, progress reports, and the ".source" file naming the URL that
 * supplied the bytes. They also cover resuming with a Range request, hash and length failures,
 * falling over to a second source, and how cancel and timeout differ in what they leave on disk.
 * Serve's options shape the response, and every Range header it sees goes into ranges.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Security.Cryptography;
using GameNavigator.Setup;

namespace GameNavigator.Tests;

public class SetupPackageDownloadTests : IDisposable
{
    /// <summary>
    /// Random content, so a hash match proves the exact bytes arrived.
    /// </summary>
    readonly byte[] package = RandomNumberGenerator.GetBytes(200_000);
    readonly string directory = Directory.CreateTempSubdirectory("setup-download-").FullName;
    readonly string path;
    readonly string hash;
    /// <summary>
    /// Concurrent because the handler runs on thread-pool tasks.
    /// </summary>
    readonly ConcurrentQueue<string?> ranges = new();

    public SetupPackageDownloadTests()
    {
        path = Path.Combine(directory, "play.zip");
        hash = Convert.ToHexStringLower(SHA256.HashData(package));
    }

    public void Dispose() => Directory.Delete(directory, true);

    /// <summary>Serves the package, honouring a Range request; stallAfter sends that many bytes and then waits.</summary>
    LoopbackServer Serve(byte[]? body = null, int? stallAfter = null, long? declared = null) => new(async context =>
    {
        body ??= package;
        var range = context.Request.Headers["Range"];
        ranges.Enqueue(range);
        // Only the open-ended form is parsed, e.g. "bytes=50000-" gives from = 50000.
        var from = range is null ? 0 : int.Parse(range["bytes=".Length..].TrimEnd('-'));
        if (range is not null)
        {
            context.Response.StatusCode = 206;
            context.Response.AddHeader("Content-Range", $"bytes {from}-{body.Length - 1}/{body.Length}");
        }
        // declared overrides Content-Length. With 1000, only 1000 bytes are sent, far short of the
        // expected size. With package.Length + 1, the header is one byte over while all 200,000
        // bytes are written.
        context.Response.ContentLength64 = declared ?? body.Length - from;
        await context.Response.OutputStream.WriteAsync(body.AsMemory(from, stallAfter ?? (int)Math.Min(body.Length - from, declared ?? long.MaxValue)));
        if (stallAfter is not null)
        {
            await context.Response.OutputStream.FlushAsync();
            // Ten seconds outlasts both five-second limits and the one-second total used in the
            // timeout test.
            await Task.Delay(TimeSpan.FromSeconds(10));
        }
    });

    async Task Download(LoopbackServer server, CancellationToken cancellation = default, Action<long>? progress = null, TimeSpan? total = null, IReadOnlyList<Uri>? sources = null)
    {
        using var client = SetupHttpTransport.CreateClient();
        // The expected hash is passed in upper case while it was computed in lower case, so the
        // downloads that succeed show the comparison ignores case.
        await SetupPackageDownload.DownloadAsync(client, sources ?? [server.Address], path, package.Length, hash.ToUpperInvariant(),
            cancellation, progress, TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(5), total);
    }

    [Fact]
    public async Task WholeDownloadReportsProgressToTheEnd()
    {
        using var server = Serve();
        var reported = new List<long>();
        await Download(server, progress: reported.Add);
        Assert.Equal(package, File.ReadAllBytes(path));
        Assert.Equal(package.Length, reported[^1]);
        // The .source file holds the URL of the server that supplied the bytes.
        Assert.Equal(File.ReadAllText(path + ".source"), server.Address.AbsoluteUri);
    }

    [Fact]
    public async Task KeptPartialIsFinishedWithARangeRequest()
    {
        using var server = Serve();
        // A kept 50,000-byte partial with a matching .source is resumed. The server then sees
        // exactly one request, "bytes=50000-", and the first progress value already counts the
        // kept bytes.
        File.WriteAllBytes(path, package[..50_000]);
        File.WriteAllText(path + ".source", server.Address.AbsoluteUri);
        var reported = new List<long>();
        await Download(server, progress: reported.Add);
        Assert.Equal(package, File.ReadAllBytes(path));
        Assert.Equal("bytes=50000-", Assert.Single(ranges));
        Assert.True(reported[0] > 50_000);
    }

    [Fact]
    public async Task WrongOrShortPackagesAreClassified()
    {
        var other = (byte[])package.Clone();
        // Flipping one bit changes the hash; the test expects the bad file to be deleted.
        other[7] ^= 1;
        using (var server = Serve(other))
        {
            var error = await Assert.ThrowsAsync<InvalidDataException>(() => Download(server));
            Assert.Equal(SetupFailureKind.PackageHash, SetupFailureCopy.Classify(error));
            Assert.False(File.Exists(path));
        }
        // Both length faults are classified as PackageShort, though the short body surfaces as an
        // IOException and the overlong header as an InvalidDataException.
        using (var server = Serve(declared: 1000))
            Assert.Equal(SetupFailureKind.PackageShort, SetupFailureCopy.Classify(await Assert.ThrowsAnyAsync<IOException>(() => Download(server))));
        using (var server = Serve(declared: package.Length + 1))
            Assert.Equal(SetupFailureKind.PackageShort, SetupFailureCopy.Classify(await Assert.ThrowsAsync<InvalidDataException>(() => Download(server))));
    }

    [Fact]
    public async Task FailedSourceFallsOverToTheNext()
    {
        using var server = Serve();
        // Nothing listens on the first address, so the download falls over to the working server.
        await Download(server, sources: [new Uri($"http://127.0.0.1:{LoopbackServer.FreePort()}/"), server.Address]);
        Assert.Equal(package, File.ReadAllBytes(path));
    }

    [Fact]
    public async Task CancelDeletesThePartialWhileATimeoutKeepsIt()
    {
        using var server = Serve(stallAfter: 1000);
        using var cancel = new CancellationTokenSource();
        // The first progress report cancels; cancelling removes both the partial and the .source
        // file.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => Download(server, cancel.Token, _ => cancel.Cancel()));
        Assert.False(File.Exists(path));
        Assert.False(File.Exists(path + ".source"));

        // Since the cancel removed the partial, this download starts fresh. It gets the 1000 bytes
        // before the stall, hits the one-second total, and keeps them with their .source for a
        // later resume.
        await Assert.ThrowsAsync<SetupDownloadTimeoutException>(() => Download(server, total: TimeSpan.FromSeconds(1)));
        Assert.Equal(1000, new FileInfo(path).Length);
        Assert.True(File.Exists(path + ".source"));
    }
}
