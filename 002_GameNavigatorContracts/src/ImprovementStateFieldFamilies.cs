/*
 * Collapses state keys into a sorted list of at most 32 distinct known family names, mapping
 * anything unrecognised to other.
 */
namespace GameNavigator.Contracts;

public static class ImprovementStateFieldFamilies
{
    private static readonly Dictionary<string, string> Families = new[]
    {
        "characters","party","inventory","equipment","skills","jobs","resources","quests","location","progress","player","world","construction","performance","live","checkpoint","stardew","witcher","hades","hades2","disco","ori","terraria","sts2","bg3","nms","checkpoint-hero-vitals","checkpoint-resource-balances","checkpoint-hero-traits","dialogue-eligibility","other"
    }.ToDictionary(value => value, value => value, StringComparer.OrdinalIgnoreCase);

    public static string[] Reduce(IEnumerable<string> keys) => keys.Select(Family).Distinct(StringComparer.Ordinal).Order(StringComparer.Ordinal).Take(32).ToArray();

    private static string Family(string key)
    {
        if (key is null || key.Length is <= 0 or > 256) return "other";
        var index = key.AsSpan().IndexOfAny(['.', ':']);
        // The family is the text before the first dot or colon, so Party.Members and party:x both
        // give party. The case-insensitive lookup returns the lowercase spelling stored in the
        // table. Null, empty or over-256-character keys become other.
        var name = index < 0 ? key : key[..index];
        return Families.TryGetValue(name, out var safe) ? safe : "other";
    }
}
