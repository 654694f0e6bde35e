/*
 * Declares immutable records for a snapshot adapter's observation, its semantic state, its source
 * policy and a stored artifact entry; the observation nests the state and the policy, and carries
 * its payload as untyped JSON.
 */
using System.Text.Json;

namespace GameNavigator.Contracts;

/// <summary>
/// Data is nullable, and the last four members default to null, so callers may leave them out when
/// constructing.
/// </summary>
public sealed record SnapshotAdapterObservation(
    string AdapterId,
    string AdapterVersion,
    string Status,
    DateTimeOffset ObservedAt,
    JsonElement? Data,
    IReadOnlyList<string> Warnings,
    IReadOnlyList<string>? MissingCapabilities = null,
    IReadOnlyList<GameCapabilityStatus>? Capabilities = null,
    SnapshotSemanticState? SemanticState = null,
    SnapshotAdapterSourcePolicy? SourcePolicy = null);

public sealed record SnapshotSemanticState(
    string ProfileKey,
    string SaveIdentity,
    string StateFingerprint,
    string BuildId,
    IReadOnlyList<CurrentGameStateFact> Facts,
    IReadOnlyList<string> Warnings,
    DateTimeOffset? SourceWrittenAt = null);

/// <summary>
/// RequiresExplicitOptIn is false unless a caller passes it.
/// </summary>
public sealed record SnapshotAdapterSourcePolicy(
    string Kind,
    string Freshness,
    string RiskTier,
    bool BuildScoped,
    bool Continuous,
    bool RequiresExplicitOptIn = false);

public sealed record SnapshotArtifactRecord(
    string FileName,
    string MediaType,
    long SizeBytes,
    string Sha256,
    string DownloadPath,
    string Retention);
