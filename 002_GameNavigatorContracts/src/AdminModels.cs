/*
 * Immutable records describing an account, with nested lists of identities, pack grants, installed
 * packs and trial packs.
 */
namespace GameNavigator.Contracts;

/// <summary>
/// Trailing parameters are optional: omitted ones default to contribution status "not-selected",
/// cohort "standard", and null elsewhere, including TrialPacks.
/// </summary>
public sealed record AdminAccountRow(
    string AccountId,
    string Email,
    string DisplayName,
    DateTimeOffset CreatedAt,
    DateTimeOffset? LastLoginAt,
    string Status,
    IReadOnlyList<AdminIdentityRow> Identities,
    IReadOnlyList<string> Roles,
    int PlayDeviceCount,
    int ActiveReportCount,
    int AutomaticSignalCount,
    bool ActiveSubscription,
    string ManualCatalogMode,
    IReadOnlyList<AdminGameNavigationPackGrantRow> GamePackGrants,
    IReadOnlyList<AdminInstalledGameNavigationPackRow> InstalledPacks,
    DateTimeOffset TrialEndsAt,
    IReadOnlyList<string> TrialClaimedPackIds,
    string ContributionStatus = "not-selected",
    string? ContributionPolicyVersion = null,
    DateTimeOffset? ContributionUpdatedAt = null,
    string PricingCohort = "standard",
    DateTimeOffset? PriceLockedUntil = null,
    IReadOnlyList<AdminTrialPackRow>? TrialPacks = null);

/// <summary>
/// EndsAt may be null, leaving a pack without an end time.
/// </summary>
public sealed record AdminTrialPackRow(
    string PackId,
    DateTimeOffset? EndsAt);
