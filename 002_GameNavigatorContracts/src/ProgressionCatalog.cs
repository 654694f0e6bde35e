using System.Collections.Generic;

namespace GameNavigator.Contracts;

/// <summary>One player-facing progression step with its place, hint and sources.</summary>
public sealed record ProgressionObjective(
    string ObjectiveId,
    int Order,
    ProgressionText Text,
    string Place,
    ProgressionText Hint,
    bool UiVerified,
    IReadOnlyList<string> SourceIds);

/// <summary>
/// A localized chapter summary with its objectives and bosses.
/// </summary>
public sealed record ProgressionChapter(
    string ChapterId,
    string Questline,
    ProgressionText Title,
    string? Region,
    int? RecommendedLevel,
    ProgressionText StartsWhen,
    IReadOnlyList<ProgressionObjective> Objectives,
    IReadOnlyList<ProgressionBoss> Bosses,
    bool? Revealed = null);

/// <summary>Text in English with optional translations.</summary>
public sealed record ProgressionText(
    string En,
    string? ZhHans = null,
    string? ZhHant = null,
    string? Ja = null,
    string? Ko = null,
    string? De = null,
    string? Fr = null,
    string? NameOrigin = null);
