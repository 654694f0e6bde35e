/*
 * Immutable record describing one download request: when it was seen, HTTP status, byte counts and
 * client details.
 */
namespace GameNavigator.Contracts;

/// <summary>
/// Only the last three parameters are optional, so callers may omit them.
/// </summary>
public sealed record PlayDownloadEventRow(
    DateTimeOffset SeenAt,
    string Path,
    string Method,
    int Status,
    long BytesSent,
    long SizeBytes,
    int DurationMs,
    string IpHash,
    string UaFamily,
    string CacheStatus,
    string Colo,
    string Transfer,
    string Network = "unknown",
    string Source = "",
    long SpeedBps = 0);
