/*
 * Queues diagnostic records as small JSON files in a journey-outbox folder under the data root and
 * posts them to the server later. Enqueue validates and prunes, then publishes each file by
 * writing a temporary name and moving it into place. FlushAsync runs once per process at a time
 * through a static semaphore, and across processes through a lock file. It posts up to 32 records,
 * deletes each on a 2xx reply and otherwise rewrites it with one more attempt.
 */
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace GameNavigator.Contracts;

public sealed class JourneyOutbox
{
    /// <summary>
    /// Static, so every outbox in the process shares it; FlushAsync takes it with a zero wait and
    /// simply returns when another flush already holds it.
    /// </summary>
    private static readonly SemaphoreSlim FlushGate = new(1);
    private readonly string _dataRoot;
    private readonly string _server;
    private readonly string _root;
    /// <summary>
    /// The queue holds at most 64 record files, and a record is dropped once it has failed five
    /// times: stored attempts run from 0 to 4.
    /// </summary>
    private const int MaxRecords = 64, MaxAttempts = 5;
    public JourneyOutbox(string dataRoot, string server)
    {
        _dataRoot = dataRoot;
        _server = server;
        _root = Path.Combine(dataRoot, "journey-outbox");
    }
    /// <summary>
    /// Returns false when the data root, any existing ancestor or the outbox folder itself is a
    /// link; otherwise it creates the folder and, off Windows, limits it to owner access.
    /// </summary>
    private bool SafeRoot()
    {
        for (var current = new DirectoryInfo(Path.GetFullPath(_dataRoot)); current != null; current = current.Parent)
            if (current.Exists && current.LinkTarget is not null) return false;
        Directory.CreateDirectory(_root);
        if (new DirectoryInfo(_root).LinkTarget is not null) return false;
        if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(_root, UnixFileMode.UserExecute | UnixFileMode.UserWrite | UnixFileMode.UserRead);
        return true;
    }
    public bool Enqueue(JourneyDiagnostic record)
    {
        try
        {
            if (!record.Valid(DateTimeOffset.UtcNow, true) || !SafeRoot()) return false;
            Prune();
            var path = Path.Combine(_root, record.EventId + ".json");
            // The file name comes from the event id, so enqueuing the same event twice keeps one
            // file and still reports success.
            if (File.Exists(path)) return true;
            if (Directory.EnumerateFiles(_root, "*.json").Count() >= MaxRecords) return false;
            var temp = path + ".new-" + Guid.NewGuid().ToString("N");
            try
            {
                File.WriteAllText(temp, JsonSerializer.Serialize(new Pending(record), Json.Options));
                if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(temp, UnixFileMode.UserWrite | UnixFileMode.UserRead);
                // Without overwrite the move throws IOException if the name appeared meanwhile,
                // which the catch turns into false; readers never see a half-written record.
                File.Move(temp, path); // no-replace atomic publish
            }
            finally
            {
                if (File.Exists(temp)) File.Delete(temp);
            }
            return true;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or
            ArgumentException or NotSupportedException) { return false; }
    }
    /// <summary>
    /// Links, files over 4096 bytes and malformed JSON all give null, while I/O errors still
    /// propagate to the caller.
    /// </summary>
    private Pending? Read(string path)
    {
        if (new FileInfo(path).LinkTarget is not null || new FileInfo(path).Length > 4096) return null;
        try { return JsonSerializer.Deserialize<Pending>(File.ReadAllText(path), Json.Options); }
        catch (JsonException) { return null; }
    }
    private void Prune()
    {
        // Inspects at most 256 files per call; linked files are skipped rather than deleted, and
        // unreadable, invalid or out-of-range records are removed.
        foreach (var path in Directory.EnumerateFiles(_root, "*.json").Take(256))
        {
            if (new FileInfo(path).LinkTarget is not null) continue;
            var pending = Read(path);
            if (pending?.Event is null || !pending.Event.Valid(DateTimeOffset.UtcNow, true) ||
                pending.Attempts < 0 || pending.Attempts >= MaxAttempts) File.Delete(path);
        }
    }
    public async Task FlushAsync(CancellationToken cancellationToken = default, HttpMessageHandler? handler = null)
    {
        if (!await FlushGate.WaitAsync(0, cancellationToken)) return;
        FileStream? gate = null;
        string? heldGate = null;
        try
        {
            if (!SafeRoot()) return;
            var gatePath = Path.Combine(_root, ".flush.lock");
            // The lock file counts as held while another process keeps it open, or while it parses
            // as a valid pending record with attempts in range; any other content is treated as
            // stale and removed.
            if (File.Exists(gatePath))
            {
                try
                {
                    var held = Json.Deserialize<Pending>(await File.ReadAllTextAsync(gatePath, cancellationToken));
                    if (held?.Event is not null && held.Event.Valid(DateTimeOffset.UtcNow) &&
                        held.Attempts is >= 0 and < MaxAttempts) return; // another local process is flushing
                }
                catch (IOException) { return; } // open in another local process that is flushing
                catch { }
                File.Delete(gatePath); // abandoned, malformed, or duplicate gate
            }
            try
            {
                // CreateNew lets only one of several racing processes create the lock;
                // FileShare.None makes the others' reads fail with IOException, and DeleteOnClose
                // removes the file when this handle closes.
                gate = new FileStream(gatePath, FileMode.CreateNew, FileAccess.Write,
                    FileShare.None, 1, FileOptions.WriteThrough | FileOptions.DeleteOnClose);
            }
            catch (IOException) { return; }
            // A fresh diagnostic id makes this content unique to this flush, and it parses as a
            // live pending record, which the check above treats as held if the file outlives its
            // handle.
            heldGate = JsonSerializer.Serialize(new Pending(JourneyDiagnostic.Create("navigator", "runtime", JourneyDiagnostic.NewId(), "run", "observed", "none")));
            await gate.WriteAsync(Encoding.UTF8.GetBytes(heldGate), cancellationToken);
            Prune();
            var server = new Uri(_server);
            using var timeout = handler is null ? new CancellationTokenSource(TimeSpan.FromSeconds(1))
                : new CancellationTokenSource(TimeSpan.FromSeconds(1)); // contract timeout even with custom pipeline
            // The whole flush, across every record, shares one second, cut short earlier if the
            // caller cancels.
            using var link = CancellationTokenSource.CreateLinkedTokenSource(timeout.Token, cancellationToken);
            using var owned = handler is null
                ? new SocketsHttpHandler { AllowAutoRedirect = false, ConnectTimeout = TimeSpan.FromMilliseconds(300) }
                : null;
            // A caller's handler stays undisposed, so it serves its later flushes too.
            var transport = handler ?? owned!;
            using var client = new HttpClient(transport, false)
            { Timeout = Timeout.InfiniteTimeSpan, BaseAddress = new Uri(server.GetLeftPart(UriPartial.Authority)) };
            var paths = Directory.EnumerateFiles(_root, "*.json").Take(32).ToArray();
            for (var index = 0; index < paths.Length && !link.IsCancellationRequested; index++)
            {
                var path = paths[index]; if (new FileInfo(path).LinkTarget is not null) continue;
                var pending = Read(path); if (pending is null) continue;
                var ok = false;
                if (pending.Event.Valid(DateTimeOffset.UtcNow))
                    try
                    {
                        using var request = new HttpRequestMessage(HttpMethod.Post, "journey/events")
                        { Content = JsonContent.Create(pending.Event, options: Json.Options) };
                        using var response = await client.SendAsync(request, link.Token);
                        ok = (int)response.StatusCode is >= 200 and < 300;
                    }
                    catch (Exception error) when (error is HttpRequestException or OperationCanceledException or
                        IOException or ArgumentException or InvalidOperationException or TimeoutException)
                    { }
                if (ok) File.Delete(path);
                else
                {
                    var updated = Path.Combine(_root, ".update-" + Guid.NewGuid().ToString("N"));
                    try
                    {
                        // For example, a record already at 4 attempts fails again: 4 + 1 reaches
                        // 5, so it is deleted rather than rewritten.
                        if (pending.Attempts + 1 >= MaxAttempts) File.Delete(path);
                        else
                        {
                            File.WriteAllText(updated, JsonSerializer.Serialize(
                                pending with { Attempts = pending.Attempts + 1 }, Json.Options));
                            if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(updated,
                                UnixFileMode.UserWrite | UnixFileMode.UserRead);
                            File.Move(updated, path, true);
                            updated = "";
                        }
                    }
                    finally { if (File.Exists(updated)) File.Delete(updated); }
                    // Breaks only after the attempt count is saved, so a cancelled request still
                    // counts as one failure.
                    if (link.IsCancellationRequested) break;
                }
            }
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
        finally
        {
            gate?.Dispose();
            // A thread abort/process kill can bypass finalizers/DeleteOnClose. Delete only
            // the exact gate content written by this process if its handle was not leaked.
            try
            {
                var gatePath = Path.Combine(_root, ".flush.lock");
                if (heldGate is not null && File.Exists(gatePath) && File.ReadAllText(gatePath) == heldGate)
                    File.Delete(gatePath);
            }
            catch (IOException) { }
            FlushGate.Release();
        }
    }
    /// <summary>
    /// Attempts counts failed sends of Event and starts at 0 for a newly queued record.
    /// </summary>
    private sealed record Pending(JourneyDiagnostic Event, int Attempts = 0);
}
