/*
 * Immutable records for stored game data: a Steam play-next result sorted into candidate lists
 * with warnings, wishlist entries, translation terms and decisions.
 */
namespace GameNavigator.Contracts;

public sealed record SteamPlayNextResult(
    string AccountId,
    DateTimeOffset RetrievedAt,
    IReadOnlyList<SteamPlayNextCandidate> ContinueNow,
    IReadOnlyList<SteamPlayNextCandidate> ReturnCandidates,
    IReadOnlyList<SteamPlayNextCandidate> NewFromLibrary,
    IReadOnlyList<SteamPlayNextCandidate> ExplicitlyExcluded,
    IReadOnlyList<string> Warnings);

/// <summary>
/// DiscountPercent is nullable, so having no discount value is kept apart from a zero discount.
/// </summary>
public sealed record SteamWishlistRecord(
    string GameId,
    string PlatformGameId,
    string Name,
    int Rank,
    string PriceText,
    int? DiscountPercent,
    DateTimeOffset ObservedAt,
    bool AlreadyOwned);

/// <summary>
/// No range is enforced on Confidence here, and UserConfirmed is stored separately from it.
/// </summary>
public sealed record TranslationTermRecord(
    string Id,
    string GameId,
    string SourceText,
    string ChineseTranslation,
    string ContextMeaning,
    string Category,
    string BuildId,
    double Confidence,
    bool UserConfirmed,
    DateTimeOffset UpdatedAt);

public sealed record DecisionRecord(
    string Id,
    string GameId,
    string Category,
    string Decision,
    string Rationale,
    bool Reversible,
    DateTimeOffset CreatedAt);
