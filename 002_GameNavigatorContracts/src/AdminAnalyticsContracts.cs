/*
 * Immutable records carrying admin traffic analytics: time-bucketed counters grouped under a grain
 * label, page views and visitors per campaign, and legacy versus confirmed page-view totals.
 */
namespace GameNavigator.Contracts;

/// <summary>
/// The last four counters default to zero, so a call giving only the first eight values leaves them
/// at zero.
/// </summary>
public sealed record AdminTrafficPoint(
    DateTimeOffset StartsAt,
    DateTimeOffset EndsAt,
    bool IsPartial,
    int PageViews,
    int UniqueVisitors,
    int AccountsCreated,
    int PayingAccounts,
    int PaidOrders,
    int TrialAccounts = 0,
    int TrialPacks = 0,
    int InstallingAccounts = 0,
    int InstalledPacks = 0);

public sealed record AdminTrafficTrend(
    string Grain,
    IReadOnlyList<AdminTrafficPoint> Points);

/// <summary>
/// IsChannelTotal is false unless set.
/// </summary>
public sealed record AdminCampaignTraffic(
    string Window,
    string Source,
    string Medium,
    string Campaign,
    string Content,
    int PageViews,
    int UniqueVisitors,
    bool IsChannelTotal = false);

public sealed record AdminTrafficEvidence(
    int LegacyPageViews,
    int LegacyUniqueVisitors,
    int ConfirmedPageViews,
    int NewCookieConfirmedPageViews);
