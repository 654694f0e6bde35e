/*
 * Immutable positional records describe a game compatibility catalog: a versioned root lists the
 * rating levels, the control and guidance dimensions, the reviewed games with their artwork,
 * ratings and mod assessment, and the catalog-wide mod policy.
 */
using System;
using System.Collections.Generic;

namespace GameNavigator.Contracts;

/// <summary>
/// InDevelopmentGames defaults to null when omitted, so readers must handle null as well as an
/// empty list.
/// </summary>
public sealed record CompatibilityCatalog(
    int SchemaVersion,
    DateTimeOffset UpdatedAt,
    IReadOnlyList<CompatibilityLevel> Levels,
    IReadOnlyList<CompatibilityDimension> ControlDimensions,
    IReadOnlyList<CompatibilityDimension> GuidanceDimensions,
    IReadOnlyList<CompatibleGame> Games,
    ModCatalogPolicy ModPolicy,
    IReadOnlyList<InDevelopmentGame>? InDevelopmentGames = null);

public sealed record CompatibilityLevel(string Id, string Name, string Description);

public sealed record CompatibilityDimension(string Id, string Name, string Description);

/// <summary>
/// Record equality compares the Control and Guidance lists by reference, so two games with equal
/// contents in separate list instances are not equal.
/// </summary>
public sealed record CompatibleGame(
    string GameId,
    string Name,
    string ShortName,
    string Accent,
    DateTimeOffset LastReviewedAt,
    string Profile,
    string Summary,
    GameArtwork Artwork,
    IReadOnlyList<ControlRating> Control,
    IReadOnlyList<GuidanceRating> Guidance,
    string Limitations,
    GameModAssessment Mods);

public sealed record GameArtwork(string Kind, string Url, string SourceUrl, string SourceLabel);
