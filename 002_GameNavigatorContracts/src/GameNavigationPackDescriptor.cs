/*
 * Immutable record describing one game's navigation pack: identity, version, status and delivery
 * modes are required.
 */
namespace GameNavigator.Contracts;

/// <summary>
/// Download, size, hash and list fields default to null, and UpdateClass defaults to
/// "consent-required".
/// </summary>
public sealed record GameNavigationPackDescriptor(
    string PackId,
    string GameId,
    string Name,
    string Version,
    string Status,
    string NavigatorDelivery,
    string PlayDelivery,
    bool RequiresPlay,
    DateTimeOffset UpdatedAt,
    string? DownloadUrl = null,
    long? SizeBytes = null,
    string? Sha256 = null,
    IReadOnlyList<string>? SupportedPurposes = null,
    string UpdateClass = "consent-required",
    string? ImprovementSummary = null,
    IReadOnlyList<string>? ReadinessBuildIds = null);
