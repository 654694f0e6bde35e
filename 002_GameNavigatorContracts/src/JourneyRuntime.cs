/*
 * Records the fate of one run of an installer or launcher as diagnostic events in the outbox. The
 * constructor checks the folders, reads an optional install key and adopts markers left by
 * processes that no longer exist as incomplete runs. It then writes its own marker with its PID,
 * operation id and start time, hooks unhandled exceptions into Failure and starts a background
 * flush. Ready and Failure enqueue events under the same operation id. Dispose unhooks the
 * handler, deletes the marker so no later run reports this one as incomplete, and flushes again.
 */
using System.Diagnostics;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace GameNavigator.Contracts;

/// <summary>
/// Observes one installer/launcher runtime. A live marker file plus registered
/// process exit recovers the one normally unobservable failure: hard termination.
/// All diagnostic I/O is best-effort and never affects installer/launcher exit.
/// </summary>
public sealed class JourneyRuntime : IDisposable
{
    private readonly JourneyOutbox _outbox;
    private readonly string _product;
    private readonly string _operation;
    private readonly string _installKey = "";
    private readonly bool _rehearsal;
    private readonly string _marker;
    private readonly UnhandledExceptionEventHandler _unhandled;
    private bool _ready;

    /// <summary>
    /// Any of the listed exceptions from the constructor yields null, so callers must handle a
    /// missing runtime.
    /// </summary>
    public static JourneyRuntime? Begin(string root, string server, string product)
    {
        try { return new JourneyRuntime(root, server, product); }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException) { return null; }
    }

    private JourneyRuntime(string root, string server, string product)
    {
        _outbox = new JourneyOutbox(root, server);
        _product = product;
        _operation = JourneyDiagnostic.NewId();
        for (var current = new DirectoryInfo(Path.GetFullPath(root)); current != null; current = current.Parent)
            if (current.Exists && current.LinkTarget is not null) throw new IOException("Linked diagnostic directory.");
        var installPath = Path.Combine(root, "install-key.txt");
        if (File.Exists(installPath) && new FileInfo(installPath).LinkTarget is null &&
            new FileInfo(installPath).Length < 128)
        {
            var candidate = File.ReadAllText(installPath).Trim();
            // The trimmed content must be exactly "ins_" plus 32 lowercase hex digits; anything
            // else leaves the key empty.
            if (Regex.IsMatch(candidate, "\\Ains_[a-f0-9]{32}\\z")) _installKey = candidate;
        }
        // Only the exact value "1" turns this on.
        _rehearsal = Environment.GetEnvironmentVariable("GAMENAVIGATOR_REHEARSAL") == "1";
        var runs = Path.Combine(root, "journey-runs");
        for (var current = new DirectoryInfo(Path.GetFullPath(runs)); current != null; current = current.Parent)
            if (current.Exists && current.LinkTarget is not null) throw new IOException("Linked diagnostic directory.");
        Directory.CreateDirectory(runs);
        if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(runs, UnixFileMode.UserExecute | UnixFileMode.UserWrite | UnixFileMode.UserRead);
        // Adopt bounded markers from dead processes. Existing marker + dead PID is the
        // hard-termination signal; gracefully removed markers leave no false failure.
        foreach (var stale in Directory.EnumerateFiles(runs, "*.json").Take(16))
        {
            if (new FileInfo(stale).LinkTarget is not null || new FileInfo(stale).Length > 1024) continue;
            Run? record;
            try { record = JsonSerializer.Deserialize<Run>(File.ReadAllText(stale), Json.Options); }
            catch (JsonException) { continue; }
            if (record is null || record.Pid < 1) continue;
            // GetProcessById throws ArgumentException when no process has that id; a live process,
            // even one that reused the PID, keeps the marker.
            try { using var dead = Process.GetProcessById(record.Pid); }
            catch (ArgumentException)
            {
                // Markers older than 30 days are deleted without being reported.
                if (record.At > DateTimeOffset.UtcNow.AddDays(-30))
                    _outbox.Enqueue(JourneyDiagnostic.Create(product, "runtime", record.Operation, "run",
                        "unknown", "incomplete", _installKey, _rehearsal));
                File.Delete(stale);
            }
        }
        // The marker is written after the adoption loop, so this run never adopts its own marker.
        _marker = Path.Combine(runs, _operation + ".json");
        File.WriteAllText(_marker, JsonSerializer.Serialize(new Run(Environment.ProcessId, _operation, DateTimeOffset.UtcNow), Json.Options));
        if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(_marker, UnixFileMode.UserWrite | UnixFileMode.UserRead);
        // Unhandled objects that are not an Exception are ignored.
        _unhandled = (_, args) => { if (args.ExceptionObject is Exception exception) Failure(exception); };
        AppDomain.CurrentDomain.UnhandledException += _unhandled;
        _ = Task.Run(() => _outbox.FlushAsync());
    }
    /// <summary>
    /// Without a stage, failures before Ready are reported as "launch" and later ones as "run".
    /// </summary>
    public void Failure(Exception error, string? stage = null) =>
        _outbox.Enqueue(JourneyDiagnostic.Create(_product, "runtime", _operation, stage ?? (_ready ? "run" : "launch"),
            "failed", JourneyDiagnostic.ErrorCode(error), _installKey, _rehearsal));
    public void Ready(string stage = "run")
    {
        _ready = true;
        _outbox.Enqueue(JourneyDiagnostic.Create(_product, "runtime", _operation, stage, "recovered", "none", _installKey, _rehearsal));
    }
    public void Dispose()
    {
        AppDomain.CurrentDomain.UnhandledException -= _unhandled;
        try { File.Delete(_marker); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        _ = Task.Run(() => _outbox.FlushAsync());
    }
    /// <summary>
    /// At is the start time checked against the 30-day cutoff, and Pid is tested for liveness on
    /// the next start.
    /// </summary>
    private sealed record Run(int Pid, string Operation, DateTimeOffset At);
}
