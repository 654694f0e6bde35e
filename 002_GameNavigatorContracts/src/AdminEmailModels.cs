/*
 * Immutable positional records that hold admin-facing rows: improvement signals, feedback paired
 * with the submitter's email, and grouped game requests.
 */
namespace GameNavigator.Contracts;

/// <summary>
/// The last five parameters have defaults, so a signal can be built from its first seven values
/// alone, with Status "open" and PackVersion "unknown".
/// </summary>
public sealed record AdminImprovementSignalRow(
    string GameId,
    string Purpose,
    string SignalType,
    int DistinctContributors,
    int Occurrences,
    IReadOnlyList<string> MissingCodes,
    DateTimeOffset LastSeenAt,
    string Status = "open",
    string PackVersion = "unknown",
    string? ResolutionNote = null,
    DateTimeOffset? ResolvedAt = null,
    string? ResolvedVersion = null);

public sealed record AdminFeedbackRow(
    FeedbackRecord Feedback,
    string SubmitterEmail,
    bool CanNotify);

public sealed record AdminGameRequestGroupRow(
    string NormalizedGameTitle,
    string GameTitle,
    int RequestCount,
    int SignedInCount,
    int NotifiedCount,
    string Status,
    string Message,
    DateTimeOffset FirstRequestedAt,
    DateTimeOffset UpdatedAt,
    string ResolutionNote);
