namespace GameNavigator.Contracts;

/// <summary>
/// Immutable offer; ReviewedBuildIds is compared by reference in record equality, not by its
/// contents.
/// </summary>
public sealed record LiveModOffer(
    string ModId,
    string PackId,
    string GameId,
    string Rollout,
    IReadOnlyList<string> ReviewedBuildIds,
    string ConsentKind,
    string ConsentCopyVersion,
    string Freshness,
    bool AutomaticInstallAvailable,
    LiveModLoaderDescriptor Loader,
    LiveModExporterDescriptor Exporter,
    string Locale,
    LiveModCopy Copy);

/// <summary>
/// Positional record with value equality, but the list members compare by reference, so two
/// manifests with equal field or argument contents but separate list instances are not equal.
/// </summary>
public sealed record LiveReaderManifest(
    int SchemaVersion,
    string ComponentId,
    string PackId,
    string GameId,
    string GameDisplayName,
    string Version,
    string Audience,
    string GameBuildId,
    string GameExecutableRelativePath,
    string GameExecutableSha256,
    string GameCodeViewGuid,
    int GameCodeViewAge,
    LiveReaderBinary Binary,
    LiveReaderSigning Signing,
    IReadOnlyList<string> Fields,
    string RiskClass,
    string ConsentVersion,
    IReadOnlyList<string> ProtectionMarkers,
    IReadOnlyList<string> Arguments,
    int TimeoutMilliseconds,
    int MaximumOutputCharacters);

/// <summary>
/// The reader binary that a manifest names, described by file name, hash and size as a pack file
/// is.
/// </summary>
public sealed record LiveReaderBinary(
    string FileName,
    string Sha256,
    long SizeBytes);

/// <summary>
/// What a signature check of the reader binary needs: the algorithm, the key it was made with, and
/// the signature itself as base64.
/// </summary>
public sealed record LiveReaderSigning(
    string Algorithm,
    string KeyId,
    string Signature);
