using System;

namespace GameNavigator.Contracts;

/// <summary>
/// The assistant-facing answer to one checkout question.
/// </summary>
public sealed record AgentCheckoutStatus(
    string IntentId,
    string Status,
    string? OfferCode,
    string? PackId,
    string? OfferLabel,
    string OrderId,
    DateTimeOffset CreatedAt,
    DateTimeOffset LinkExpiresAt,
    DateTimeOffset? OpenedAt,
    bool Terminal,
    string NextAction,
    string Message,
    string? AccessMode = null,
    string? CheckoutUrl = null,
    string? ShortUrl = null,
    string? UserCode = null);

/// <summary>One assistant-facing start-checkout call: whether a confirmable checkout was
/// reached and its current status.</summary>
public sealed record AgentCheckoutStart(
    bool Ok,
    string Outcome,
    string? Message,
    AgentCheckoutStatus? Purchase);
