/*
 * Immutable positional record for one feedback entry.
 */
namespace GameNavigator.Contracts;

/// <summary>
/// Omitted trailing arguments default to no resolution note, "not-applicable" notification status
/// and null notification time.
/// </summary>
public sealed record FeedbackRecord(
    string FeedbackId,
    string AccountId,
    string Category,
    string Message,
    string GameId,
    string GameTitle,
    string Status,
    DateTimeOffset CreatedAt,
    DateTimeOffset UpdatedAt,
    string? ResolutionNote = null,
    string NotificationStatus = "not-applicable",
    DateTimeOffset? NotifiedAt = null);
