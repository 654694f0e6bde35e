/*
 * Pairing request from an install; the registration token, certificate hash and install key
 * default to null when omitted.
 */
namespace GameNavigator.Contracts;

public sealed record PairingStartRequest(
    string InstallId,
    string DisplayName,
    string MachineName,
    string CatalogHint,
    int ListenPort,
    IReadOnlyList<string> LanAddresses,
    string? RegistrationToken = null,
    string? CertificateSha256 = null,
    string? InstallKey = null);
