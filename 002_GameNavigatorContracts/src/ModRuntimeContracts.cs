/*
 * Immutable positional records describe a mod loader, an exporter and the files each one lists,
 * plus a record of text fields and string lists; they hold data only and get value equality from
 * being records.
 */
using System.Collections.Generic;

namespace GameNavigator.Contracts;

/// <summary>
/// ArchivePath, DownloadUrl and Source default to null, so a file can be described by install path,
/// hash and size alone.
/// </summary>
public sealed record LiveModFileDescriptor(
    string InstallPath,
    string Sha256,
    long SizeBytes,
    string? ArchivePath = null,
    string? DownloadUrl = null,
    string? Source = null)
{
}

public sealed record LiveModLoaderDescriptor(
    string Name,
    string Version,
    string License,
    string Homepage,
    string OfficialDownloadUrl,
    string ArchiveSha256,
    long ArchiveSizeBytes,
    bool RedistributionPermitted,
    bool AutomatedInstallPermitted,
    IReadOnlyList<LiveModFileDescriptor> Files,
    string? MirrorSourceDirectory = null)
{
}

public sealed record LiveModExporterDescriptor(
    string ObserverId,
    string Version,
    string License,
    string Guid,
    IReadOnlyList<LiveModFileDescriptor> Files)
{
}

public sealed record LiveModCopy(
    string Title,
    string Summary,
    IReadOnlyList<string> Benefits,
    IReadOnlyList<string> Disclosure,
    string Question,
    IReadOnlyList<string> GuideSteps,
    IReadOnlyList<string> UninstallSteps)
{
}
