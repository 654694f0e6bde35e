/*
 * Immutable record of one pack installation's identity, version, status and timestamp.
 */
namespace GameNavigator.Contracts;

public sealed record GameNavigationPackInstallationReceipt(
    string PackId,
    string InstallId,
    string Version,
    string Status,
    DateTimeOffset RecordedAt);
