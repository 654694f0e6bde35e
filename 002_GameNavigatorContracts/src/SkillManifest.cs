/*
 * Declares immutable records for a published skill manifest, its optional update binding of
 * connector and skill paths with hashes, and artifact version entries.
 */
namespace GameNavigator.Contracts;

/// <summary>
/// Omitted trailing arguments default to UpdateClass "consent-required" and to null UpdateBinding
/// and AddressPolicy.
/// </summary>
public sealed record SkillManifest(
    string Name,
    string Version,
    string CanonicalBase,
    IReadOnlyList<string> AlternateBases,
    DateTimeOffset PublishedAt,
    IReadOnlyList<string> Files,
    string UpdateClass = "consent-required",
    NavigatorUpdateBinding? UpdateBinding = null,
    string? AddressPolicy = null);

public sealed record NavigatorUpdateBinding(
    string Version,
    string Rid,
    string ConnectorPath,
    string ConnectorSha256,
    string SkillPath,
    string SkillSha256);

public sealed record ArtifactVersion(
    string Kind,
    string Version,
    string Rid,
    string FileName,
    long SizeBytes,
    string Sha256,
    DateTimeOffset PublishedAt);
