/*
 * Product-wide constants: names in two languages, slug, build version, release channel, default
 * public base, and the contribution policy version string.
 */
namespace GameNavigator.Contracts;

public static class Product
{
    public const string ChineseName = "游戏领航师";
    public const string EnglishName = "Game Navigator";
    public const string Slug = "game-navigator";
    public const string Version = "1.0.0-beta.424";
    public const string ReleaseChannel = "beta";
    public const string DefaultPublicBase = "https://game-navigator.example";
}

public static class ContributionPolicy
{
    public const string Version = "2026-08-30-v1";
}
