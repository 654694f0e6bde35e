/*
 * Pairs a game decision context with one snapshot's observation time, frame artifacts, prior
 * decisions, guidance rules and its own warnings.
 */
namespace GameNavigator.Contracts;

public sealed record StoryChoiceContext(
    GameDecisionContext Game,
    string SnapshotId,
    DateTimeOffset ObservedAt,
    string SpoilerLevel,
    IReadOnlyList<string> FrameArtifacts,
    IReadOnlyList<DecisionRecord> PriorDecisions,
    IReadOnlyList<string> GuidanceRules,
    IReadOnlyList<string> Warnings);
