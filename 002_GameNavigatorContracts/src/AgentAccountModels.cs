/*
 * Immutable records that carry purchase offers and a membership's state, with each price held both
 * as a raw amount and as ready-made display text.
 */
namespace GameNavigator.Contracts;

/// <summary>
/// Record equality compares every field, and PeriodMonths and GrantDays may be null.
/// </summary>
public sealed record AgentPurchaseOffer(
    string Code,
    string Kind,
    string Label,
    string Currency,
    long AmountMinor,
    string PriceDisplay,
    int? PeriodMonths,
    int? GrantDays,
    string PerMonthDisplay,
    string SavingsNote,
    string PaymentNote,
    bool AutoRenew,
    bool AlipayAccepted,
    bool Available,
    string UnavailableReason);

/// <summary>
/// EndsAt is nullable, so a membership can be described without an end time.
/// </summary>
public sealed record AgentPurchaseMembership(
    string State,
    string Plan,
    DateTimeOffset? EndsAt,
    bool AutoRenew,
    string Notice);
