namespace GameNavigator.Contracts;

/// <summary>
/// A single raw onboarding telemetry row.
/// </summary>
public sealed record OnboardingEventRow(
    DateTimeOffset SeenAt,
    string Step,
    string Outcome,
    string? Product,
    string? Version,
    short? ProgressPct,
    long BytesReceived,
    long SizeBytes,
    long SpeedBps,
    string? Network,
    string? Source,
    string? Colo,
    string? CacheStatus,
    string InstallKey,
    string IpHash,
    string Basis = "",
    int DurationMs = 0,
    string VersionSource = "",
    bool Rehearsal = false);
