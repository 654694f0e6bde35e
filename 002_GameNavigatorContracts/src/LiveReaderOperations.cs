/*
 * Carries live reader requests to revoke or stage a component version, and the reported status of
 * one component's active and previous versions.
 */
namespace GameNavigator.Contracts;

public sealed record LiveReaderRevocationRequest(
    string ComponentId,
    string Version,
    string GameBuildId,
    string Reason);

public sealed record LiveReaderStageRequest(
    LiveReaderManifest Manifest,
    string BinaryBase64);

public sealed record LiveReaderComponentStatus(
    string PackId,
    string ComponentId,
    string ActiveVersion,
    string? PreviousVersion,
    bool Enabled,
    string State,
    DateTimeOffset UpdatedAt,
    string? GameName = null);
