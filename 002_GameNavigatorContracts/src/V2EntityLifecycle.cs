/*
 * Immutable records carry entity catalog imports, stored catalogs, adapter capability reports and
 * bookmarks as plain data with no validation.
 */
namespace GameNavigator.Contracts;

public sealed record GameEntityCatalogImportRequest(
    string GameId,
    string BuildId,
    bool Complete,
    IReadOnlyList<GameEntityDefinition> Entities,
    IReadOnlyList<GameEntityRelation> Relations,
    string IdempotencyKey);

/// <summary>
/// Record equality compares the Entities and Relations list references, not their contents, so two
/// catalogs with equal items in different list instances are unequal.
/// </summary>
public sealed record GameEntityCatalog(
    string GameId,
    string BuildId,
    IReadOnlyList<GameEntityDefinition> Entities,
    IReadOnlyList<GameEntityRelation> Relations);

public sealed record GameCapabilityStatus(
    string AdapterId,
    string Capability,
    bool Supported,
    string Status,
    string Reason);

public sealed record BookmarkRecord(
    string BookmarkId,
    string GameId,
    string Title,
    string Category,
    string Status,
    string Notes,
    DateTimeOffset CreatedAt,
    DateTimeOffset? CompletedAt = null);
