using System.Text.Json;

namespace GameNavigator.Contracts;

/// <summary>
/// Result of a <c>game_snapshot</c> call, with an optional list of
/// <c>Artifacts</c> and optional <c>Timings</c>.
/// </summary>
public sealed record SnapshotResult(
    string SnapshotId,
    SnapshotState State,
    SnapshotCapture Capture,
    bool IncludeFrame,
    string Source,
    IReadOnlyList<SnapshotArtifactRecord>? Artifacts = null,
    SnapshotTimings? Timings = null);

/// <summary>
/// A current game state observation. <c>Value</c> is a <see cref="System.Text.Json.JsonElement"/>
/// (schema-less).
/// </summary>
public sealed record CurrentGameStateFact(
    string Key,
    JsonElement Value,
    string? EntityId,
    string SourceType,
    DateTimeOffset ObservedAt,
    double Confidence,
    string Freshness);

/// <summary>
/// A game entity definition. <c>Attributes</c> is a <see cref="System.Text.Json.JsonElement"/>
/// (schema-less).
/// </summary>
public sealed record GameEntityDefinition(
    string GameId,
    string BuildId,
    string EntityId,
    string EntityType,
    string DisplayName,
    JsonElement Attributes,
    string Provenance,
    DateTimeOffset ObservedAt,
    double Confidence,
    string ReviewStatus = "candidate");

/// <summary>
/// A relation between two game entities. <c>Attributes</c> is optional and schema-less.
/// </summary>
public sealed record GameEntityRelation(
    string GameId,
    string BuildId,
    string FromEntityId,
    string RelationType,
    string ToEntityId,
    JsonElement? Attributes = null);
