/*
 * Declares two immutable positional records, one for admin commerce actions and one for
 * subscriptions, each compared by value.
 */
namespace GameNavigator.Contracts;

/// <summary>
/// OrderId and SubscriptionId are both nullable, so an action row may reference either, both or
/// neither.
/// </summary>
public sealed record AdminCommerceActionRow(
    string ActionId,
    string AccountEmail,
    string ActionKind,
    string? OrderId,
    string? SubscriptionId,
    string ReasonCode,
    string Status,
    DateTimeOffset RequestedAt,
    DateTimeOffset UpdatedAt);

/// <summary>
/// EndsAt is nullable, so a subscription row can carry no end time.
/// </summary>
public sealed record AdminCommerceSubscriptionRow(
    string SubscriptionId,
    string AccountEmail,
    string Plan,
    string Status,
    DateTimeOffset StartedAt,
    DateTimeOffset? EndsAt,
    bool CancelAtPeriodEnd);
