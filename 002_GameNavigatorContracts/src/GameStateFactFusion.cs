/*
 * Reduces a collection of state facts to at most one fact per key and entity pair, and collects
 * warning strings where observations disagree. Within each pair, only observations within thirty
 * seconds of the newest are considered. The highest authority among them wins, with later time,
 * higher confidence, source type and raw value breaking ties in that order. A pair is dropped with
 * a warning when equal top-authority observations at the same latest instant disagree. Facts and
 * warnings are returned sorted ordinally, so the result does not depend on input order.
 */
namespace GameNavigator.Contracts;

public static class GameStateFactFusion
{
    private static readonly TimeSpan ObservationCohort = TimeSpan.FromSeconds(30);

    public static GameStateFactFusionResult Fuse(IEnumerable<CurrentGameStateFact> facts)
    {
        var selected = new List<CurrentGameStateFact>();
        var warnings = new List<string>();
        // A null entity id falls into the same group as an empty one.
        foreach (var group in facts.GroupBy(fact => new FactIdentity(fact.Key, fact.EntityId ?? string.Empty)))
        {
            var candidates = group.ToArray();
            var newest = candidates.Max(candidate => candidate.ObservedAt);
            // Example: observations at 0s and 40s leave only the 40s one in the cohort, because 40
            // seconds exceeds the window.
            var cohort = candidates.Where(candidate => newest - candidate.ObservedAt <= ObservationCohort).ToArray();
            var authority = cohort.Max(Authority);
            var authoritative = cohort.Where(candidate => Authority(candidate) == authority).ToArray();
            var latestAuthoritative = authoritative.Max(candidate => candidate.ObservedAt);
            // Values are compared by their raw JSON text, so the same value written with different
            // formatting counts as a disagreement.
            if (authoritative.Where(candidate => candidate.ObservedAt == latestAuthoritative)
                .Select(candidate => candidate.Value.GetRawText())
                .Distinct(StringComparer.Ordinal)
                .Skip(1)
                .Any())
            {
                warnings.Add($"state fact conflict: {group.Key.Key} had simultaneous equal-authority values; withheld");
                continue;
            }

            var winner = cohort
                .OrderByDescending(Authority)
                .ThenByDescending(candidate => candidate.ObservedAt)
                .ThenByDescending(candidate => candidate.Confidence)
                .ThenBy(candidate => candidate.SourceType, StringComparer.Ordinal)
                .ThenBy(candidate => candidate.Value.GetRawText(), StringComparer.Ordinal)
                .First();
            selected.Add(winner);
            // This check covers every candidate, including those outside the cohort; Take(2) stops
            // once a second distinct value is found.
            var distinctValues = candidates.Select(fact => fact.Value.GetRawText()).Distinct(StringComparer.Ordinal).Take(2).Count();
            if (distinctValues > 1)
            {
                warnings.Add($"state fact conflict: {group.Key.Key}" +
                    $"{(string.IsNullOrEmpty(group.Key.EntityId) ? string.Empty : $" ({group.Key.EntityId})")}" +
                    $" had {candidates.Length} competing observations; selected the freshest authoritative source");
            }
        }

        return new GameStateFactFusionResult(
            selected.OrderBy(fact => fact.Key, StringComparer.Ordinal).ThenBy(fact => fact.EntityId, StringComparer.Ordinal).ToArray(),
            warnings.Order(StringComparer.Ordinal).ToArray());
    }

    private static int Authority(CurrentGameStateFact fact) => FactFreshness.Authority(fact.Freshness);

    private sealed record FactIdentity(string Key, string EntityId);
}

public sealed record GameStateFactFusionResult(IReadOnlyList<CurrentGameStateFact> Facts, IReadOnlyList<string> Warnings);
