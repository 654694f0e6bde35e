/*
 * Header name strings for Play-now relay transfers and observer-mod transfers. The two classes
 * share the same strings for Sha256 and Size.
 */
namespace GameNavigator.Contracts;

/// <summary>
/// Header names for the Play-now relay.
/// </summary>
public static class PlayRelayHeaders
{
    public const string Version = "X-GameNavigator-Version";
    public const string Sha256 = "X-GameNavigator-Sha256";
    public const string Size = "X-GameNavigator-Size";
    public const string PackSha256 = "X-GameNavigator-Pack-Sha256";
}

public static class ObserverModHeaders
{
    public const string GameId = "X-GameNavigator-Observer-Game";
    public const string InstallPath = "X-GameNavigator-Observer-Path";
    public const string Sha256 = "X-GameNavigator-Sha256";
    public const string Size = "X-GameNavigator-Size";
}
