/*
 * Immutable value-equality records for admin listings of linked identities, installed navigation
 * packs with installation counts, and pack grants.
 */
namespace GameNavigator.Contracts;

public sealed record AdminIdentityRow(string Provider, string Email, DateTimeOffset? LastUsedAt);

public sealed record AdminInstalledGameNavigationPackRow(string PackId, string GameId, string Version, int NavigatorInstallations, DateTimeOffset LastSeenAt);

/// <summary>
/// SourceType is "admin-purchase" unless a caller passes another value.
/// </summary>
public sealed record AdminGameNavigationPackGrantRow(string PackId, string AccessMode, DateTimeOffset? EndsAt, string SourceType = "admin-purchase");
