/*
 * Immutable record types that carry pack access checks, activation requests and results, and
 * knowledge or target-index lookups keyed by game and build.
 */
namespace GameNavigator.Contracts;

public sealed record GameNavigationPackGuard(
    string Status,
    string GameId,
    string GameName,
    string PackId,
    bool HasAccess,
    string AccessMode,
    string InstalledVersion,
    string NextAction,
    string Message,
    string? AccessNotice = null);

public sealed record GameNavigationPackActivationRequest(
    bool TrialConfirmed = false,
    string? TrialPolicy = null)
{
    /// <summary>
    /// TrialPolicy defaults to null, not to this value, so a caller that wants the current policy
    /// must pass this constant explicitly.
    /// </summary>
    public const string CurrentTrialPolicy = "per-pack-5d-v2";
}

public sealed record GameNavigationPackActivation(
    string PackId,
    string AccessMode,
    DateTimeOffset ActivatedAt);

public sealed record GameNavigationPackKnowledgeRequest(
    string GameId,
    string BuildId,
    IReadOnlyList<string> EntityIds,
    string? InstallId = null);

public sealed record GameStaticTargetIndexRequest(
    string GameId,
    string BuildId,
    string? InstallId = null);

/// <summary>
/// If EntityType is omitted it becomes "boss", and Aliases may stay null.
/// </summary>
public sealed record GameStaticTargetReference(
    string EntityId,
    string DisplayName,
    IReadOnlyList<string>? Aliases = null,
    string EntityType = "boss");
