namespace GameNavigator.Contracts;

/// <summary>
/// Bounded, non-identifying journey telemetry, or an unavailable store indicator.
/// </summary>
public sealed record JourneyStatus(bool Available, long WriteFailures,
    DateTimeOffset ProcessStartedAt, IReadOnlyList<JourneyDiagnostic> Recent,
    IReadOnlyList<JourneyLoginCount> Logins, bool BusinessRecordsAvailable,
    string FirstAnswer = "unverifiable", bool TelemetryDegraded = false,
    JourneyEntranceCheck? Entrance = null);

/// <summary>The most recent entrance reachability check.</summary>
public sealed record JourneyEntranceCheck(DateTimeOffset CheckedAt, string Status,
    string Error);
