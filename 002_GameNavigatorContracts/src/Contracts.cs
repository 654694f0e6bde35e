/*
 * Positional records that carry data and no logic: a version check result, a snapshot of a Steam
 * library with per-game play and wishlist fields, and a suggested game that pairs a library item
 * with a score, reasons and caveats.
 */
using System;
using System.Collections.Generic;

namespace GameNavigator.Contracts;

/// <summary>
/// UpdateClass takes "consent-required" when the caller leaves it out.
/// </summary>
public sealed record VersionCheck(
    string LocalVersion,
    string LatestVersion,
    bool UpdateAvailable,
    string CanonicalBase,
    string SkillLatestUrl,
    string InstallCommand,
    string UpdateClass = "consent-required");

public sealed record SteamLibraryItem(
    string GameId,
    string PlatformGameId,
    string Name,
    int PlaytimeForeverMinutes,
    int PlaytimeRecentMinutes,
    DateTimeOffset? LastPlayedAt,
    bool Installed,
    string PlayState,
    string Affinity,
    int? ProgressPercent,
    bool Wishlisted,
    int? WishlistRank,
    string? PriceText,
    int? DiscountPercent);

/// <summary>
/// The three counts are stored apart from Games, and nothing here keeps them in step with it.
/// </summary>
public sealed record SteamLocalOverview(
    string AccountId,
    DateTimeOffset RetrievedAt,
    int OwnedCount,
    int InstalledCount,
    int WishlistedCount,
    IReadOnlyList<SteamLibraryItem> Games);

public sealed record SteamPlayNextCandidate(
    SteamLibraryItem Game,
    int Score,
    IReadOnlyList<string> Reasons,
    IReadOnlyList<string> Caveats);
