/*
 * Describes a versioned, timestamped list of navigation pack descriptors.
 */
namespace GameNavigator.Contracts;

public sealed record GameNavigationPackCatalog(
    int SchemaVersion,
    DateTimeOffset UpdatedAt,
    IReadOnlyList<GameNavigationPackDescriptor> Packs);
