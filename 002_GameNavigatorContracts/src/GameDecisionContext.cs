/*
 * Holds, as one immutable record, a game's state facts, entities, relations, capability statuses,
 * bookmarks, missing capabilities and warnings as retrieved at one time, along with availability
 * and staleness flags.
 */
namespace GameNavigator.Contracts;

/// <summary>
/// The last six parameters default to null, so callers that have no policy, progress, question or
/// connection details may leave them out.
/// </summary>
public sealed record GameDecisionContext(
    string GameId,
    string BuildId,
    string Purpose,
    DateTimeOffset RetrievedAt,
    bool Refreshed,
    bool StateStale,
    bool Available,
    string UnavailableReason,
    string Prompt,
    string StateFingerprint,
    IReadOnlyList<CurrentGameStateFact> StateFacts,
    IReadOnlyList<GameEntityDefinition> Entities,
    IReadOnlyList<GameEntityRelation> Relations,
    IReadOnlyList<GameCapabilityStatus> Capabilities,
    IReadOnlyList<BookmarkRecord> ActiveBookmarks,
    IReadOnlyList<string> MissingCapabilities,
    IReadOnlyList<string> Warnings,
    GameNavigationPackDecisionPolicy? DecisionPolicy = null,
    ProgressionContext? Progress = null,
    QuestionGuidance? Question = null,
    string? ConnectionGuidance = null,
    string? ConnectionAction = null,
    bool? ConnectionNeedsUserConfirmation = null);
