namespace GameNavigator.Contracts;

/// <summary>Order row for admin review; the amount is given in minor currency units.</summary>
public sealed record AdminCommerceOrderRow(
    string OrderId,
    string AccountEmail,
    string OfferCode,
    string Subject,
    string Status,
    string Currency,
    long AmountMinor,
    DateTimeOffset CreatedAt,
    DateTimeOffset? PaidAt,
    string RefundRequestStatus,
    bool Refunded);
