/*
 * Holds a snapshot of commerce settings and of order, event, action, reconciliation, pricing and
 * payout counts as one immutable positional record with value equality.
 */
namespace GameNavigator.Contracts;

/// <summary>
/// Every parameter after ReconciliationIssues has a default, so callers may omit them: omitted
/// counts read 0, timestamps and provider status null, PricingVersion "unknown".
/// </summary>
public sealed record AdminCommerceStatus(
    string PublicBase,
    string Provider,
    string Environment,
    bool CheckoutEnabled,
    bool WebhooksEnabled,
    int ConfiguredOffers,
    int TotalOrders,
    int CompletedOrders,
    int AttentionOrders,
    int ActiveSubscriptions,
    int ProcessedEvents,
    int FailedEvents,
    int PendingActions,
    int FailedActions,
    DateTimeOffset? LastReconciliationAt,
    int ReconciliationIssues,
    string PricingVersion = "unknown",
    int StandardPricingAccounts = 0,
    int BetaPricingAccounts = 0,
    int InvitedPricingAccounts = 0,
    int RecordedPayouts = 0,
    int UnmatchedPayouts = 0,
    int ImportedPayoutReports = 0,
    int PendingPayoutReports = 0,
    DateTimeOffset? LastPayoutAt = null,
    DateTimeOffset? LastBankSettlementAt = null,
    DateTimeOffset? LastProviderReconciliationAt = null,
    int ProviderReconciliationIssues = 0,
    string? ProviderReconciliationStatus = null);
