/*
 * Positional records carrying the pairing-code claim and confirm requests, plus the confirmation
 * result.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace GameNavigator.Contracts;

public sealed record PairingClaimRequest(
    string Code,
    string? InstallKey = null,
    bool LocalPairing = false);

public sealed record PairingConfirmRequest(
    string Code,
    string PairingToken,
    string? InstallKey = null);

/// <summary>
/// Pairs the claim response with a flag saying whether the binding is new.
/// </summary>
public sealed record PairingConfirmation(
    PairingClaimResponse Claim,
    bool NewlyBound);
