using System.Text.Json.Serialization;

namespace GameNavigator.Contracts;

/// <summary>
/// The application that currently owns the foreground window. Local identity
/// fields (LocalProcessStartUtcTicks, LocalWindowHandle) are only meaningful
/// inside the observing process and are not serialized.
/// </summary>
public sealed record ForegroundApplication(
    string ProcessName,
    string WindowTitle,
    int? ProcessId)
{
    // These two members are excluded from the wire because process and window
    // identity (handles, PID reuse, start-time granularity) does not survive a
    // process boundary. `init` setters let the owning process supply them via
    // object initializers or `with`-expressions.
    [JsonIgnore]
    public long? LocalProcessStartUtcTicks { get; init; }

    /// <summary>
    /// The window handle is stored as a long, so it has a fixed width whatever the process bitness.
    /// Being local-only, it should be compared only inside the process that recorded it.
    /// </summary>
    [JsonIgnore]
    public long? LocalWindowHandle { get; init; }
}

/// <summary>
/// Each field of the detected game is a non-nullable string, so every one must be supplied when a
/// game is recognised.
/// </summary>
public sealed record DetectedGame(
    string GameId,
    string Name,
    string BuildId,
    string Platform,
    string PlatformGameId);

/// <summary>
/// Native-capture status for a snapshot observation, with optional timing and
/// OCR telemetry.
/// </summary>
public sealed record SnapshotCapture(
    string Status,
    string Provider,
    string FileName,
    int? Width,
    int? Height,
    string Reason,
    long? CaptureMilliseconds = null,
    long? PngEncodeMilliseconds = null,
    long? OcrMilliseconds = null,
    long? AdapterMilliseconds = null,
    bool? OcrCacheHit = null,
    int? OcrPassCount = null,
    int? OcrLanguageCount = null,
    string? OcrLanguageSource = null);

/// <summary>
/// Adapters defaults to null, not an empty list, so a snapshot can be built without any adapter
/// observations. Readers need to handle null here.
/// </summary>
public sealed record SnapshotState(
    ForegroundApplication ForegroundApplication,
    DetectedGame DetectedGame,
    DateTimeOffset ObservedAt,
    IReadOnlyList<string> Warnings,
    IReadOnlyList<SnapshotAdapterObservation>? Adapters = null);
