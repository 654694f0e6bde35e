/*
 * Immutable positional records carry game navigation data keyed by game and build identifiers: a
 * target index, knowledge about one target, a pack decision request with the policy for it, and a
 * pack installation request. Being records, they compare by value.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace GameNavigator.Contracts;

public sealed record GameStaticTargetIndex(
    string GameId,
    string BuildId,
    IReadOnlyList<GameStaticTargetReference> Targets);

/// <summary>
/// Definition is nullable, so readers must handle a missing catalog whatever Matched says.
/// </summary>
public sealed record GameStaticTargetKnowledge(
    string GameId,
    string BuildId,
    string Meaning,
    bool Matched,
    GameEntityCatalog? Definition,
    IReadOnlyList<string> Warnings);

/// <summary>
/// InstallId defaults to null, so a request can be built from the first three values alone.
/// </summary>
public sealed record GameNavigationPackDecisionRequest(
    string GameId,
    string BuildId,
    string Purpose,
    string? InstallId = null);

/// <summary>
/// Progression defaults to null, so a policy may carry no progression guide.
/// </summary>
public sealed record GameNavigationPackDecisionPolicy(
    string GameId,
    string BuildId,
    string Purpose,
    IReadOnlyList<string> RequiredState,
    IReadOnlyList<string> OptionalState,
    IReadOnlyList<string> RequiredEntityTypes,
    IReadOnlyList<string> Compare,
    IReadOnlyList<string> Output,
    IReadOnlyDictionary<string, string> Objectives,
    IReadOnlyDictionary<string, string> Fallback,
    ProgressionGuide? Progression = null);

/// <summary>
/// All three values are required strings with no defaults.
/// </summary>
public sealed record GameNavigationPackInstallationRequest(
    string InstallId,
    string Version,
    string Status);

/// <summary>
/// The progression data of one pack decision: its chapters, the quest mappings onto their
/// objectives, and the sources they cite.
/// </summary>
public sealed record ProgressionGuide(
    IReadOnlyList<ProgressionChapter> Chapters,
    IReadOnlyList<ProgressionQuestMapping> QuestMappings,
    IReadOnlyList<ProgressionSource> Sources);
