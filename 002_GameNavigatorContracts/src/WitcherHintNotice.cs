/*
 * Splits a hint warning into lines and builds a tag-to-text table from lines for seven fixed
 * language tags, plus an optional fallback tag. It then chooses the player's mapped tag, then the
 * fallback. PlayerTag maps a culture name onto those same tags.
 */
namespace GameNavigator.Contracts;

/// <summary>
/// A catalog hint entry may carry a locale table. The player's language
/// decides, then the entry's fallback tag; entries without a table yield
/// the text of their first line.
/// </summary>
public static class WitcherHintNotice
{
    /// <summary>
    /// Passes null as the player language, so PlayerTag returns "" and only the fallback tag can
    /// pick a table entry.
    /// </summary>
    public static string ForTray(string warning) =>
        Sentence(warning, null);

    public static string Sentence(string warning, string playerLanguage)
    {
        if (string.IsNullOrWhiteSpace(warning))
        {
            return "";
        }

        var parts = warning.Split('\n');
        string? fallback = null;
        var table = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var raw in parts)
        {
            var line = raw.Trim();
            // Fallback lines are consumed before the tag check, so they never enter the table.
            // Among tagged lines, a later line with the same tag overwrites an earlier one.
            if (line.StartsWith("fallback:", StringComparison.Ordinal))
            {
                fallback = line["fallback:".Length..].Trim();
                continue;
            }

            var colon = line.IndexOf(':');
            if (colon > 0)
            {
                var tag = line[..colon].Trim();
                if (tag is "zh-CN" or "zh-TW" or "en" or "ja" or "ko" or "de" or "fr")
                {
                    table[tag] = line[(colon + 1)..].Trim();
                }
            }
        }

        if (table.Count == 0)
        {
            // With no recognized tag, the first line is returned with the text up to its first
            // colon removed. For example, "note: Use Steam" gives "Use Steam".
            var head = parts[0];
            var cut = head.IndexOf(':');
            return cut >= 0 ? head[(cut + 1)..].Trim() : head.Trim();
        }

        var language = PlayerTag(playerLanguage);
        if (language.Length > 0 && table.TryGetValue(language, out var exact))
        {
            return exact;
        }

        if (fallback is not null && table.TryGetValue(fallback, out var chosen))
        {
            return chosen;
        }

        // A table that has neither the player's tag nor the fallback tag yields an empty string,
        // not any other entry.
        return "";
    }

    /// <summary>Maps a Windows UI culture name to a table tag.</summary>
    public static string PlayerTag(string name)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            return "";
        }

        if (name.StartsWith("zh", StringComparison.OrdinalIgnoreCase))
        {
            return name.Contains("TW", StringComparison.OrdinalIgnoreCase) ||
                   name.Contains("Hant", StringComparison.OrdinalIgnoreCase) ||
                   name.Contains("HK", StringComparison.OrdinalIgnoreCase) ||
                   name.Contains("MO", StringComparison.OrdinalIgnoreCase)
                ? "zh-TW"
                : "zh-CN";
        }

        var tag = name.Length >= 2 ? name[..2].ToLowerInvariant() : name.ToLowerInvariant();
        return tag switch
        {
            "ja" => "ja",
            "ko" => "ko",
            "de" => "de",
            "fr" => "fr",
            "en" => "en",
            _ => ""
        };
    }
}
