/*
 * Immutable claim result giving device identity, LAN addresses and an expiring pairing token, with
 * certificate and firewall fields defaulting to null.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace GameNavigator.Contracts;

public sealed record PairingClaimResponse(
    string DeviceId,
    string DisplayName,
    IReadOnlyList<string> LanAddresses,
    string PairingToken,
    DateTimeOffset ExpiresAt,
    string? CertificateSha256 = null,
    PlayFirewallState? Firewall = null,
    string? FirewallGuidance = null,
    string? FirewallRetry = null);
