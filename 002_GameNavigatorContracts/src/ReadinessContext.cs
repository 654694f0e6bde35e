/*
 * Immutable positional record grouping one snapshot's game context, capture, frame-current flag,
 * artifacts, rules and warnings.
 */
namespace GameNavigator.Contracts;

public sealed record ReadinessContext(GameDecisionContext Game, string SnapshotId, DateTimeOffset ObservedAt,
    SnapshotCapture Capture, bool FrameCurrent, IReadOnlyList<string> FrameArtifacts,
    IReadOnlyList<string> GuidanceRules, IReadOnlyList<string> Warnings);
