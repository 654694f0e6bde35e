/*
 * Holds five account and signal-group counts as one immutable record.
 */
namespace GameNavigator.Contracts;

public sealed record AdminContributionSummary(
    int GrantedAccounts,
    int RevokedAccounts,
    int NotSelectedAccounts,
    int OpenSignalGroups,
    int ResolvedSignalGroups);
