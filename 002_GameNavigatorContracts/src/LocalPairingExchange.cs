/*
 * A code-bearing request answered by a nested registration request, a relay token and an expiry.
 */
namespace GameNavigator.Contracts;

public sealed record LocalPairingStartRequest(string Code);

public sealed record LocalPairingStartResponse(
    PairingStartRequest Registration,
    string RelayToken,
    DateTimeOffset ExpiresAt);
