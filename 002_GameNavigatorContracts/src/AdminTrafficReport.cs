/*
 * Immutable records for an admin traffic report: a required list of windows plus optional sections
 * that default to null, acquisition rows of per-source account and order counts, and single visits
 * with their day and group numbers.
 */
using System;
using System.Collections.Generic;

namespace GameNavigator.Contracts;

public sealed record AdminTrafficReport(
    IReadOnlyList<AdminTrafficWindow> Windows,
    IReadOnlyList<AdminTrafficTrend>? Trends = null,
    DateTimeOffset? EarliestRetainedVisit = null,
    AdminTrafficEvidence? Evidence = null,
    IReadOnlyList<AdminCampaignTraffic>? Campaigns = null,
    IReadOnlyList<AdminVisitNetwork>? VisitNetworks = null,
    IReadOnlyList<AdminAcquisitionRow>? Acquisition = null);

/// <summary>
/// The last three counts default to zero, so callers can leave them out.
/// </summary>
public sealed record AdminAcquisitionRow(
    string Window,
    string Source,
    string Medium,
    string Campaign,
    string Content,
    string Evidence,
    int LinkedAccounts,
    int PayingAccounts,
    int PaidOrders,
    int RefundedOrders,
    int TrialAccounts = 0,
    int InstallingAccounts = 0,
    int FirstGuidanceAccounts = 0);

public sealed record AdminVisitNetwork(
    DateTimeOffset SeenAt,
    string Path,
    string BrowserFamily,
    DateOnly Day,
    int BrowserGroup,
    int? NetworkGroup);
