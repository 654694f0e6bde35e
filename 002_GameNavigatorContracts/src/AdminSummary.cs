/*
 * Immutable records for admin dashboard data: account, device, feedback, email-delivery and pack
 * counters, plus per-pack rows that nest their installation rows.
 */
namespace GameNavigator.Contracts;

/// <summary>
/// AccountsWithGameAccess defaults to zero, so callers can omit it.
/// </summary>
public sealed record AdminSummary(
    int TotalAccounts,
    int ActiveAccounts7d,
    int NewAccounts30d,
    int PlayDevices,
    int SeenPlayDevices24h,
    int OpenFeedback,
    int FailedEmailDeliveries24h,
    int GameNavigationPacks,
    int ActivePackInstallations,
    string Version,
    int AccountsWithGameAccess = 0);

/// <summary>
/// LastInstalledAt is nullable, while Installations is always required.
/// </summary>
public sealed record AdminGameNavigationPackRow(
    string PackId,
    string GameId,
    string Name,
    string Version,
    string Status,
    int EntitledAccounts,
    int InstalledAccounts,
    int ActiveInstallations,
    DateTimeOffset? LastInstalledAt,
    IReadOnlyList<AdminGameNavigationPackInstallRow> Installations);
