namespace GameNavigator.Contracts;

// Stable boss + exploration Q&A keys.
public static class NavigatorQuestionPurpose
{
    public const string BossApproach = "boss-approach";
    public const string WhereNext = "where-next";
    public const string RemainingHere = "remaining-here";

    /// <summary>
    /// Matching is ordinal and case-sensitive; null or any other key gives false.
    /// </summary>
    public static bool IsQuestion(string purpose)
        => purpose == BossApproach || purpose == WhereNext || purpose == RemainingHere;

    public static bool Supports(string gameId)
        => gameId == "steam:1145350" || gameId == "steam:3014320" || gameId == "steam:292030";

    // A package publishes exactly one of these source identifiers; only that identifier
    // is expanded into the question purposes it backs.
    public static string Source(string gameId, string purpose)
        => Supports(gameId) && IsQuestion(purpose)
            ? gameId is "steam:3014320" or "steam:292030" && purpose != BossApproach ? "exploration" : "readiness"
            : purpose;

    public static IReadOnlyList<string> Expand(string gameId, IEnumerable<string> published)
    {
        // Duplicates in the published list collapse here, and the result is sorted ordinally, so
        // the output order never depends on the input order.
        var purposes = published.ToHashSet(StringComparer.Ordinal);
        if (Supports(gameId))
            foreach (var purpose in new[] { BossApproach, WhereNext, RemainingHere })
                if (purposes.Contains(Source(gameId, purpose))) purposes.Add(purpose);
        return Array.AsReadOnly(purposes.Order(StringComparer.Ordinal).ToArray());
    }

    // Rewrites the source policy in memory only: purpose, required state, entity types,
    // comparisons and outputs change, every other field of the source is kept. The boss
    // question requires the current encounter; where-next requires the observed objective;
    // remaining-here requires the area content coverage.
    public static GameNavigationPackDecisionPolicy Derive(GameNavigationPackDecisionPolicy source, string purpose)
    {
        // A policy is returned unchanged unless its purpose is exactly the source identifier for
        // the requested question, so deriving twice leaves the first result as it is.
        if (!Supports(source.GameId) || !IsQuestion(purpose) || source.Purpose != Source(source.GameId, purpose)) return source;
        return source with
        {
            Purpose = purpose,
            RequiredState = Array.AsReadOnly(purpose == BossApproach
                ? source.RequiredState.Append("current-encounter").Distinct(StringComparer.Ordinal).ToArray()
                : purpose == WhereNext
                    ? new[] { "quests", "location", "observed-objective" }
                    : new[] { "quests", "location", "area-content-coverage" }),
            RequiredEntityTypes = Array.AsReadOnly(Array.Empty<string>()),
            Compare = Array.AsReadOnly(purpose == BossApproach
                ? new[] { "boss-readiness", "observed-mechanics", "spoiler-boundary" }
                : new[] { "observed-objective", "spoiler-boundary" }),
            Output = Array.AsReadOnly(new[] { "recommended", "unknown", "not-observed" }),
        };
    }
}
