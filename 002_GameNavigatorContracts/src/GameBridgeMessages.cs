/*
 * Records for finishing local pairing with a relay token and for a same-machine handoff, whose
 * optional RefreshToken fills the refresh request.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using GameNavigator.Contracts;

namespace GameNavigator.Contracts;

public sealed record LocalPairingCompleteRequest(
    string RelayToken,
    PairingStartResponse Pairing);

/// <summary>
/// The refresh token and certificate hash are null when omitted.
/// </summary>
public sealed record SameMachinePairingHandoff(
    string Code,
    DateTimeOffset ExpiresAt,
    bool RequiresRelay,
    string Address,
    string? RefreshToken = null,
    string? CertificateSha256 = null);

public sealed record SameMachinePairingRefreshRequest(string RefreshToken);
