/*
 * Immutable device record tying a device to an account, with LAN addresses; CreatedAt is required,
 * LastSeenAt may be null.
 */
namespace GameNavigator.Contracts;

public sealed record DeviceRecord(
    string DeviceId,
    string AccountId,
    string Role,
    string DisplayName,
    string MachineName,
    string CatalogHint,
    string Status,
    IReadOnlyList<string> LanAddresses,
    DateTimeOffset CreatedAt,
    DateTimeOffset? LastSeenAt);
