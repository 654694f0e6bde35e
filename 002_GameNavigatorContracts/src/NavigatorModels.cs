/*
 * Immutable records that describe in-development games, control and guidance ratings, mod
 * assessments and a mod catalog policy; they hold data only.
 */
namespace GameNavigator.Contracts;

/// <summary>
/// Generated value equality compares GuidanceGoals by list reference, not by its contents.
/// </summary>
public sealed record InDevelopmentGame(
    string GameId,
    string Name,
    string ShortName,
    string Accent,
    DateTimeOffset LastReviewedAt,
    string Summary,
    GameArtwork Artwork,
    IReadOnlyList<string> GuidanceGoals
);

public sealed record ControlRating(string DimensionId, int Level, string Evidence);

public sealed record GuidanceRating(string DimensionId, string Status, string Note);

/// <summary>
/// As with GuidanceGoals, Candidates take part in equality by list reference.
/// </summary>
public sealed record GameModAssessment(string Status, string Label, string Summary, IReadOnlyList<ModCandidate> Candidates);

public sealed record ModCandidate(string Kind, string Name, string Status, string Benefit, string Tradeoff);

public sealed record ModCatalogPolicy(string DefaultMode, IReadOnlyList<ModPolicyCategory> Categories);

public sealed record ModPolicyCategory(string Id, string Name, string DecisionRule);
