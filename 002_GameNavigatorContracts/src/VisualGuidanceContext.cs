/*
 * Has the same members as ReadinessContext but is a separate record type, so instances of the two
 * never compare equal.
 */
namespace GameNavigator.Contracts;

public sealed record VisualGuidanceContext(GameDecisionContext Game, string SnapshotId, DateTimeOffset ObservedAt,
    SnapshotCapture Capture, bool FrameCurrent, IReadOnlyList<string> FrameArtifacts,
    IReadOnlyList<string> GuidanceRules, IReadOnlyList<string> Warnings);
