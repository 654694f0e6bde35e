/*
 * Immutable records for a traffic report: a window holds totals plus path and referrer lists of
 * label-count pairs, and any trailing counter left out defaults to zero.
 */
namespace GameNavigator.Contracts;

/// <summary>Aggregate traffic counts for one reporting window.</summary>
public sealed record AdminTrafficWindow(string Code, int PageViews, int UniqueVisitors, int AccountsCreated, int PayingAccounts, IReadOnlyList<AdminTrafficCount> Paths, IReadOnlyList<AdminTrafficCount> Referrers, int PaidOrders = 0, int TrialAccounts = 0, int TrialPacks = 0, int InstallingAccounts = 0, int InstalledPacks = 0);
/// <summary>
/// One label with its count, used for entries in both the path and referrer lists.
/// </summary>
public sealed record AdminTrafficCount(string Label, int Count);
