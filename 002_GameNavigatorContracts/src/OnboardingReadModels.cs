namespace GameNavigator.Contracts;

/// <summary>
/// One step of the onboarding funnel, counted from telemetry.
/// </summary>
public sealed record OnboardingFunnelStep(
    string Step,
    int Events,
    int Actors,
    int Stalled);

/// <summary>
/// One row of the "where do installs stop" table, with identity and diagnosis.
/// </summary>
public sealed record OnboardingInstallStop(
    string InstallRef,
    string AccountRef,
    string Step,
    string Product,
    string? Version,
    bool Stalled,
    DateTimeOffset LastSeen,
    string Reached = "",
    string VersionSource = "",
    bool Rehearsal = false);
