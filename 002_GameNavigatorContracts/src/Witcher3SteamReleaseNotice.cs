/*
 * Picks a localized sentence naming the supported Steam edition, and detects the GOG code in a
 * warnings list. Chinese locales are split into Traditional or Simplified first. Other locales are
 * matched on their first two letters against Japanese, Korean, German and French, with English for
 * anything else.
 */
namespace GameNavigator.Contracts;

/// <summary>
/// Release notice for a GOG copy, naming the supported Steam edition in the
/// player's locale.
/// </summary>
public static class Witcher3SteamReleaseNotice
{
    public const string GogCode = "witcher-release:gog";
    public const string Simplified = "目前支持的是 Steam 上的《巫师3：狂猎 — 重制版》。";
    public const string Traditional = "目前支援的是 Steam 上的《巫師3：狂獵 — 重製版》。";
    public const string English = "This version currently supports the Steam release of The Witcher 3: Wild Hunt — Remastered.";
    public const string Japanese = "現在対応しているのは、Steam 版の『ウィッチャー３\u3000ワイルドハント\u3000リマスター』です。";
    public const string Korean = "현재 지원하는 버전은 Steam의 The Witcher 3: Wild Hunt — Remastered입니다.";
    public const string German = "Derzeit wird die Steam-Ausgabe von The Witcher 3: Wild Hunt — Remastered unterstützt.";
    public const string French = "Cette version prend actuellement en charge l’édition Steam de The Witcher 3: Wild Hunt — Remastered.";

    public static bool IsGog(IReadOnlyList<string>? warnings) =>
        warnings is not null && warnings.Contains(GogCode);

    public static string Sentence(string? locale = null)
    {
        // A null or blank locale is treated as zh-CN, so the default sentence is Simplified
        // Chinese rather than English.
        var value = string.IsNullOrWhiteSpace(locale) ? "zh-CN" : locale.Trim();
        if (value.StartsWith("zh", StringComparison.OrdinalIgnoreCase))
        {
            // Any zh tag containing TW, Hant, HK or MO anywhere, in any case, selects Traditional.
            // For example, "zh-Hant-SG" gives Traditional and "zh-SG" gives Simplified.
            return (value.Contains("TW", StringComparison.OrdinalIgnoreCase) ||
                    value.Contains("Hant", StringComparison.OrdinalIgnoreCase) ||
                    value.Contains("HK", StringComparison.OrdinalIgnoreCase) ||
                    value.Contains("MO", StringComparison.OrdinalIgnoreCase))
                ? Traditional
                : Simplified;
        }

        // Only the first two characters count, so "fr-CA" gives French and a one-letter value
        // falls through to English.
        var primary = value.Length >= 2 ? value[..2].ToLowerInvariant() : value.ToLowerInvariant();
        return primary switch
        {
            "ja" => Japanese,
            "ko" => Korean,
            "de" => German,
            "fr" => French,
            _ => English
        };
    }
}
