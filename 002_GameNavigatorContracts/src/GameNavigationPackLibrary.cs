/*
 * Snapshot of packs seen at ObservedAt, pairing each descriptor with access and install state.
 */
namespace GameNavigator.Contracts;

public sealed record GameNavigationPackLibrary(
    DateTimeOffset ObservedAt,
    IReadOnlyList<GameNavigationPackLibraryItem> Packs,
    string? AccessNotice = null);

/// <summary>
/// Unless given, InstallStatus is "not-installed" and InstalledVersion is null.
/// </summary>
public sealed record GameNavigationPackLibraryItem(
    GameNavigationPackDescriptor Pack,
    bool HasAccess,
    string AccessMode,
    string? InstalledVersion = null,
    string InstallStatus = "not-installed");
