/*
 * Filters a snapshot's adapter observations against each other and against the detected game.
 * Adapters that share an id are dropped entirely. An adapter is kept but rejected when its
 * semantic build id differs from the detected game's, or when semantic evidence conflicts.
 * Rejection clears its semantic state, marks every capability unsupported with the reason, and
 * appends a warning. Conflict counts only adapters that are neither duplicated nor
 * build-mismatched. Live-session states conflict when they carry different save identities, and
 * other states conflict on differing profile keys or save identities.
 */
namespace GameNavigator.Contracts;

public static class SnapshotEvidencePolicy
{
    public const string LiveSessionPrefix = "live-session:";

    public static SnapshotResult Validate(SnapshotResult snapshot)
    {
        // Without adapters or a detected game, the snapshot is returned unchanged.
        if (snapshot.State.Adapters is null || snapshot.State.DetectedGame is null) return snapshot;
        var detectedGame = snapshot.State.DetectedGame;
        var adapters = snapshot.State.Adapters;
        var duplicateIds = adapters.GroupBy(a => a.AdapterId, StringComparer.Ordinal).Where(group => group.Count() > 1).Select(group => group.Key).ToHashSet(StringComparer.Ordinal);
        bool MatchesDetectedGame(SnapshotAdapterObservation a)
            => a.SemanticState?.BuildId is { } buildId && detectedGame.BuildId is { } target && buildId != target;
        bool Trusted(SnapshotAdapterObservation a) => !duplicateIds.Contains(a.AdapterId) && !MatchesDetectedGame(a);
        var trusted = adapters.Where(Trusted).ToArray();
        var semanticCandidates = trusted.Where(a => a.SemanticState is not null && !IsLiveSemanticState(a)).ToArray();
        // Take(2).Count() yields 0, 1 or 2, which is enough to tell whether more than one distinct
        // value exists.
        var profiles = semanticCandidates.Select(a => a.SemanticState!.ProfileKey).Where(k => k is not null).Distinct(StringComparer.Ordinal).Take(2).Count();
        var saves = semanticCandidates.Select(a => a.SemanticState!.SaveIdentity).Where(k => k is not null).Distinct(StringComparer.Ordinal).Take(2).Count();
        var liveSessions = trusted.Where(a => a.SemanticState is not null && IsLiveSemanticState(a)).Select(a => a.SemanticState!.SaveIdentity).Distinct(StringComparer.Ordinal).Take(2).Count();
        // Conflicting evidence rejects both the candidate and its capability support.
        var checkedAdapters = adapters.Select(adapter =>
        {
            var state = adapter.SemanticState;
            // For example, non-live adapters with profile keys "a" and "b" give profiles = 2.
            // Every non-live adapter with semantic state is then rejected, while live adapters are
            // judged only by liveSessions.
            var conflicting = IsLiveSemanticState(adapter) ? liveSessions > 1 : profiles > 1 || saves > 1;
            // When several reasons apply, duplication wins over build mismatch, and build mismatch
            // wins over conflict.
            var reason = duplicateIds.Contains(adapter.AdapterId) ? "duplicate-adapter-identity" : MatchesDetectedGame(adapter) ? "semantic-build-mismatch" : state is not null && conflicting ? "conflicting-profile-or-save-evidence" : null;
            return reason is null ? adapter : adapter with { SemanticState = null, Status = "rejected", Capabilities = (adapter.Capabilities ?? []).Select(c => c with { Supported = false, Status = "evidence-rejected", Reason = reason }).ToArray(), Warnings = adapter.Warnings.Append(reason).Distinct(StringComparer.Ordinal).ToArray() };
        }).Where(adapter => !duplicateIds.Contains(adapter.AdapterId)).ToArray();
        // A single summary warning is added whenever any duplicates were removed, and existing
        // warnings are deduplicated.
        return snapshot with { State = snapshot.State with { Adapters = checkedAdapters, Warnings = snapshot.State.Warnings.Concat(duplicateIds.Count > 0 ? ["duplicate-adapter-identity: conflicting observations were excluded"] : []).Distinct(StringComparer.Ordinal).ToArray() } };
    }

    internal static bool IsLiveSemanticState(SnapshotAdapterObservation a) => a.SemanticState?.SaveIdentity?.StartsWith(LiveSessionPrefix, StringComparison.Ordinal) == true;
}
