/*
 * Immutable record tying an account's install to a version and last-seen time.
 */
namespace GameNavigator.Contracts;

public sealed record AdminGameNavigationPackInstallRow(
    string AccountId,
    string Email,
    string InstallId,
    string Version,
    DateTimeOffset LastSeenAt);
