/*
 * Declares sealed records, which compare by value, for game progression data: quest-to-objective
 * mappings, sources, bosses with hints, and the context built around a current objective.
 */
namespace GameNavigator.Contracts;

/// <summary>
/// SequenceState and Progress default to null, so callers may leave them out when they create a
/// mapping.
/// </summary>
public sealed record ProgressionQuestMapping(
    long QuestId,
    long? CurrentTaskId,
    string ObjectiveId,
    string Provenance,
    long? SequenceState = null,
    long? Progress = null);

public sealed record ProgressionSource(
    string SourceId,
    string Title,
    string Url);

public sealed record ProgressionBoss(
    string BossId,
    string Name,
    string ObjectiveId,
    string Place,
    bool Optional,
    int Count,
    int? ShieldPoints,
    IReadOnlyList<string> Weaknesses,
    string WeaknessNote,
    IReadOnlyList<ProgressionHint> Hints,
    IReadOnlyList<string> SourceIds,
    IReadOnlyDictionary<string, string>? Names = null);

public sealed record ProgressionHint(
    string SpoilerLevel,
    ProgressionText Text);

/// <summary>
/// CurrentObjective and UnresolvedReason are both nullable, so consumers must check each before
/// use.
/// </summary>
public sealed record ProgressionContext(
    ProgressionObjectiveMatch? CurrentObjective,
    string? UnresolvedReason,
    LocationEvidence? Location,
    IReadOnlyList<string> AnswerRules);
