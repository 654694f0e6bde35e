/*
 * An immutable record that bundles everything an admin dashboard shows into one value: summary
 * figures, account, feedback, game-request, pack and improvement-signal rows, optional commerce,
 * traffic, onboarding, read and error sections, and the account search and paging state.
 */
using System.Collections.Generic;

namespace GameNavigator.Contracts;

/// <summary>
/// Only the first six values are required. Every later section defaults to null, so callers can
/// leave it out. Paging defaults to page 1 of 100 rows, with no search text and zero matches.
/// Record equality compares the list members by reference, not by their contents.
/// </summary>
public sealed record AdminDashboardData(
    AdminSummary Summary,
    IReadOnlyList<AdminAccountRow> Accounts,
    IReadOnlyList<AdminFeedbackRow> RecentFeedback,
    IReadOnlyList<AdminGameRequestGroupRow> GameRequestGroups,
    IReadOnlyList<AdminGameNavigationPackRow> GamePacks,
    IReadOnlyList<AdminImprovementSignalRow> ImprovementSignals,
    AdminContributionSummary? ContributionSummary = null,
    AdminOperationsStatus? Operations = null,
    AdminCommerceStatus? Commerce = null,
    IReadOnlyList<AdminCommerceOrderRow>? RecentCommerceOrders = null,
    IReadOnlyList<AdminCommerceActionRow>? RecentCommerceActions = null,
    IReadOnlyList<AdminCommerceSubscriptionRow>? RecentCommerceSubscriptions = null,
    PublicBetaCampaignRecord? PublicBetaCampaign = null,
    int AccountMatches = 0,
    int AccountPage = 1,
    int AccountPageSize = 100,
    string AccountSearch = "",
    string? SelectedAccountId = null,
    AdminTrafficReport? Traffic = null,
    IReadOnlyList<PlayDownloadEventRow>? PlayDownloads = null,
    IReadOnlyList<OnboardingEventRow>? Onboarding = null,
    OnboardingFunnel? Funnel = null,
    WitcherReadReport? WitcherReads = null,
    IReadOnlyList<WitcherReadRow>? AccountWitcherReads = null,
    IReadOnlyList<AdminClientErrorRow>? ClientErrors = null,
    JourneyStatus? Journey = null);
