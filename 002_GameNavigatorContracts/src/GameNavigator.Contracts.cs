using System.Text.Json;
using System.Text.Json.Serialization;

namespace GameNavigator.Contracts;

/// <summary>What <c>agent_get_purchase_options</c> returns, either HTTP: the account's
/// current standing (data) and its allowed actions beside it (what can happen: the one-time
/// open, a pay offer, links). <see cref="Guidance"/> carries plain instructions for the
/// access never shown as a button (finish in the client for Inputs and Totals; see the app's
/// checkout or upgrade page). <see cref="Purchasable"/> is false where payment in the model
/// isn't live; the pay entries then aren't there. <see cref="PendingPurchase"/> is
/// non-null while a checkout started from here is still being paid or waiting on the store
/// (Steam or the App Store; see <see cref="AgentCheckoutStatus"/>).</summary>
public sealed record AgentPurchaseOptions(
    string Locale,
    string PackId,
    string GameName,
    string AccessMode,
    string Reason,
    string Headline,
    string TrialState,
    DateTimeOffset? TrialEndsAt,
    int TrialPicksUsed,
    int TrialPickLimit,
    string TrialHint,
    string PricingCohort,
    string CohortLabel,
    bool Purchasable,
    string NotPurchasableMessage,
    IReadOnlyList<AgentPurchaseOffer> Offers,
    IReadOnlyList<string> Guidance,
    AgentPurchaseMembership? Membership,
    AgentCheckoutStatus? PendingPurchase);

/// <summary>Body of <c>POST /v2/agent/checkout</c>, where the model path can open a store
/// checkout for a pay offer. <see cref="PackId"/> is needed when there are several packs and
/// the call came over MCP; over the local connection the pack is known. <see cref="Replace"/>
/// lets a new pay checkout cancel an existing unfinished+unpaid checkout for the same pack
/// first; a checkout that's already paid is never replaced.</summary>
public sealed record AgentCheckoutStartRequest(
    string OfferCode,
    string? PackId = null,
    bool Replace = false,
    string? Locale = null);
