/*
 * Names the categories a setup failure can fall into, covering install, disk, network, download,
 * verification and updater stages.
 */
namespace GameNavigator.Setup;

internal enum SetupFailureKind
{
    Installation,
    DiskFull,
    AccessDenied,
    Launch,
    Network,
    Verification,
    DownloadTimeout,
    ReleaseList,
    VersionList,
    PackageShort,
    PackageHash,
    Curl,
    Updater,
    Continued,
}
