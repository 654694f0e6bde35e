namespace GameNavigator.Contracts;

// Firewall state is optional; it counts as online only when seen within the last 45 seconds.
public sealed record PlayFirewallState(
    string Rule = "unknown", string Network = "unknown", bool Declined = false,
    DateTimeOffset? SeenAt = null)
{
    /// <summary>
    /// A SeenAt later than now counts as offline, and exactly 45 seconds old still counts as
    /// online.
    /// </summary>
    public bool Online(DateTimeOffset now)
        => SeenAt is { } seen && seen <= now && now - seen <= TimeSpan.FromSeconds(45);
}

public sealed record PlayFirewallHeartbeat(
    string InstallId, string RegistrationToken, PlayFirewallState State,
    string? DisplayedRequestId = null,
    IReadOnlyList<string>? LanAddresses = null);
