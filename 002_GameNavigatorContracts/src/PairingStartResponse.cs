/*
 * Pairing start reply with code, device id, token and expiry; the registration token is optional.
 */
namespace GameNavigator.Contracts;

public sealed record PairingStartResponse(
    string Code,
    string DeviceId,
    string PairingToken,
    DateTimeOffset ExpiresAt,
    string? RegistrationToken = null);
