/*
 * Builds a bounded, prioritized list of entity references from game-state facts. It also provides
 * a numeric rank for freshness labels and a fixed status record. FromFacts gathers candidate ids
 * from each fact's EntityId, from string arrays under keys ending in "-ids", and, for the
 * checkpoint summary fact, from card and relic model ids in validated saved-deck and saved-relic
 * JSON. Each id keeps the lowest priority number it was seen with. Candidates are grouped by the
 * text before their first colon and dealt round-robin, so different prefixes interleave instead of
 * one prefix taking every slot first.
 */
using System.Text.Json;
using System.Text.RegularExpressions;

namespace GameNavigator.Contracts;

/// <summary>A producer-owned, bounded catalog reference allow-list.</summary>
public sealed record EntityReferenceSelection(IReadOnlyList<string> EntityIds, int CandidateCount)
{
    /// <summary>Returns phrase-eligible references up to the bounded producer allocation.</summary>
    public static EntityReferenceSelection FromFacts(IEnumerable<CurrentGameStateFact> facts, int limit = 128, string? focusEntityId = null)
    {
        // The default of 128 is also the largest allowed limit; anything outside 1..128 throws
        // before any fact is read.
        if (limit is < 1 or > 128) throw new ArgumentOutOfRangeException(nameof(limit));
        // Only the shape of the focus is checked here; it is selected later only if it also turns
        // up among the candidates.
        if (focusEntityId is not null && !IsCatalogReference(focusEntityId)) throw new InvalidOperationException("Focus requires one bounded catalog reference from observed state.");
        // Maps each id to its best (lowest) priority; ordinal keys keep ids that differ only by
        // case distinct.
        var candidates = new Dictionary<string, int>(StringComparer.Ordinal);

        // Duplicate ids keep the smaller priority: an id seen first with 2 and then with 0 ends as
        // 0, and one seen with 0 and then with 2 stays 0.
        void Add(string? id, int priority)
        {
            if (!IsCatalogReference(id)) return;
            // Drops ids shaped like "character:12:hp" but keeps "character:mage", because digits
            // must be followed by a second colon.
            if (Regex.IsMatch(id, "\\Acharacter:[0-9]+:", RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(50))) return;
            if (!candidates.TryGetValue(id, out var existing) || priority < existing) candidates[id] = priority;
        }

        foreach (var fact in facts)
        {
            // The tests run in order, so a key such as "characters.equipment" gets 0, not 1.
            var priority = fact.Key.Contains("equipment", StringComparison.Ordinal) || fact.Key.Contains("active-party", StringComparison.Ordinal) ? 0 :
                fact.Key.StartsWith("characters.", StringComparison.Ordinal) ? 1 : 2;
            Add(fact.EntityId, priority);
            // Array items inherit the fact's priority and must pass the stricter IsReference
            // prefix check, unlike the fact's own EntityId.
            if (fact.Key.EndsWith("-ids", StringComparison.Ordinal) && fact.Value.ValueKind == JsonValueKind.Array)
                foreach (var item in fact.Value.EnumerateArray())
                    if (item.ValueKind == JsonValueKind.String && IsReference(item.GetString())) Add(item.GetString(), priority);
            if (fact.Key == "sts2.checkpoint.summary")
            {
                // Saved-model identity facts may select card and relic assets. Session, run,
                // checksum, and token fields remain ordinary opaque facts.
                foreach (var reference in SavedDeckReferences(fact.Value)) Add(reference, 0);
                // Each list is all-or-nothing: one malformed card or relic yields no references
                // from that list.
                foreach (var reference in SavedRelicReferences(fact.Value)) Add(reference, 0);
            }
        }
        var selected = new List<string>();
        // Focus is an exclusive visual target, not an ordinary candidate.
        if (focusEntityId is not null && candidates.ContainsKey(focusEntityId)) selected.Add(focusEntityId);
        // For candidates item:a(2), item:b(0) and job:x(0), both groups have minimum 0, so "item"
        // sorts before "job" by name. The queues are item:[item:b, item:a] and job:[job:x].
        var groups = candidates.Where(pair => pair.Key != focusEntityId).GroupBy(pair => pair.Key.Split(':')[0], StringComparer.Ordinal)
            .OrderBy(group => group.Min(pair => pair.Value)).ThenBy(group => group.Key, StringComparer.Ordinal)
            .Select(group => new Queue<string>(group.OrderBy(pair => pair.Value).ThenBy(pair => pair.Key, StringComparer.Ordinal).Select(pair => pair.Key))).ToArray();
        // Each pass takes at most one reference per group, so the example above yields item:b,
        // job:x, item:a. The loop stops at the limit or when every queue is empty.
        while (selected.Count < limit && groups.Any(group => group.Count > 0))
            foreach (var group in groups)
                if (selected.Count < limit && group.TryDequeue(out var reference)) selected.Add(reference);
        // CandidateCount counts every distinct candidate, including a selected focus, so Truncated
        // is true exactly when some candidate was not selected.
        return new EntityReferenceSelection(selected, candidates.Count);
    }

    /// <summary>True means the selection is bounded and later candidates were ignored.</summary>
    public bool Truncated => CandidateCount > EntityIds.Count;

    // Only current deck and relic identities are bulk-safe. Their schema samples
    // far more model fan-out; other Slay the Spire models must stay opt-in.
    private static IReadOnlyList<string> SavedDeckReferences(JsonElement summary)
    {
        // The summary is used only with one of the listed parser versions, schemaVersion 16,
        // exactly one player, the exact meaning text, and at most 128 deck entries.
        if (!UniqueObject(summary) || !summary.TryGetProperty("parserVersion", out var parser) || parser.ValueKind != JsonValueKind.String ||
            parser.GetString() is not "sts2-steam-folder-json-v6" and not "sts2-steam-folder-json-v7" and not "sts2-steam-folder-json-v8" and not "sts2-steam-folder-json-v9" ||
            !summary.TryGetProperty("schemaVersion", out var schemaVersion) || !Integer(schemaVersion, 16, 16) ||
            !summary.TryGetProperty("playerCount", out var players) || !Integer(players, 1, 1) ||
            !summary.TryGetProperty("savedDeckMeaning", out var meaning) || meaning.ValueKind != JsonValueKind.String ||
            meaning.GetString() != "ordered-saved-model-references-not-current-hand-or-effects" ||
            !summary.TryGetProperty("savedDeck", out var deck) || deck.ValueKind != JsonValueKind.Array || deck.GetArrayLength() > 128)
            return Array.Empty<string>();
        var references = new List<string>();
        // Deck order is preserved, and duplicate model ids are returned as-is; FromFacts later
        // merges them through its dictionary.
        foreach (var card in deck.EnumerateArray())
        {
            // The length range 6..101 means "CARD." followed by 1 to 96 uppercase letters, digits
            // or underscores. The upgrade level must be 0..255, and both flags must be JSON
            // booleans.
            if (!UniqueObject(card) || !card.TryGetProperty("modelId", out var model) || model.ValueKind != JsonValueKind.String ||
                model.GetString() is not { Length: >= 6 and <= 101 } reference || !reference.StartsWith("CARD.", StringComparison.Ordinal) ||
                reference.AsSpan(5).ContainsAnyExcept("ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789_") ||
                !card.TryGetProperty("savedUpgradeLevel", out var upgrade) || !Integer(upgrade, 0, 255) ||
                !card.TryGetProperty("hasSavedEnchantment", out var enchantment) || enchantment.ValueKind is not JsonValueKind.True and not JsonValueKind.False ||
                !card.TryGetProperty("hasSavedProperties", out var properties) || properties.ValueKind is not JsonValueKind.True and not JsonValueKind.False)
                return Array.Empty<string>();
            references.Add(reference);
        }
        return references;
    }

    private static IReadOnlyList<string> SavedRelicReferences(JsonElement summary)
    {
        // Same gate as the deck reader, except parser v6 is not accepted and the relic meaning
        // text differs.
        if (!UniqueObject(summary) || !summary.TryGetProperty("parserVersion", out var parser) || parser.ValueKind != JsonValueKind.String ||
            parser.GetString() is not "sts2-steam-folder-json-v7" and not "sts2-steam-folder-json-v8" and not "sts2-steam-folder-json-v9" ||
            !summary.TryGetProperty("schemaVersion", out var schemaVersion) || !Integer(schemaVersion, 16, 16) ||
            !summary.TryGetProperty("playerCount", out var players) || !Integer(players, 1, 1) ||
            !summary.TryGetProperty("savedRelicsMeaning", out var meaning) || meaning.ValueKind != JsonValueKind.String ||
            meaning.GetString() != "ordered-saved-model-references-not-current-relic-effects" ||
            !summary.TryGetProperty("savedRelics", out var relics) || relics.ValueKind != JsonValueKind.Array || relics.GetArrayLength() > 128)
            return Array.Empty<string>();
        var references = new List<string>();
        foreach (var relic in relics.EnumerateArray())
        {
            // The length range 7..102 means "RELIC." followed by 1 to 96 allowed characters; only
            // the hasSavedProperties flag is required.
            if (!UniqueObject(relic) || !relic.TryGetProperty("modelId", out var model) || model.ValueKind != JsonValueKind.String ||
                model.GetString() is not { Length: >= 7 and <= 102 } reference || !reference.StartsWith("RELIC.", StringComparison.Ordinal) ||
                reference.AsSpan(6).ContainsAnyExcept("ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789_") || !relic.TryGetProperty("hasSavedProperties", out var properties) ||
                properties.ValueKind is not JsonValueKind.True and not JsonValueKind.False)
                return Array.Empty<string>();
            references.Add(reference);
        }
        return references;
    }
    /// <summary>
    /// Strings and numbers that do not fit an Int32 fail, so "16" quoted as text does not count as
    /// schema 16.
    /// </summary>
    private static bool Integer(JsonElement value, int minimum, int maximum) =>
        value.ValueKind == JsonValueKind.Number && value.TryGetInt32(out var item) && item >= minimum && item <= maximum;
    /// <summary>
    /// Rejects non-objects, any repeated property name, and objects with more than 64 properties;
    /// exactly 64 passes, and the 65th name fails.
    /// </summary>
    private static bool UniqueObject(JsonElement value)
    {
        if (value.ValueKind != JsonValueKind.Object) return false;
        var names = new HashSet<string>(StringComparer.Ordinal);
        foreach (var property in value.EnumerateObject())
            if (!names.Add(property.Name) || names.Count > 64) return false;
        return true;
    }

    /// <summary>Phrase-safe reference shape; counts and paths are never selectable.</summary>
    public static bool IsCatalogReference([System.Diagnostics.CodeAnalysis.NotNullWhen(true)] string? value) =>
        value is { Length: >= 1 and <= 256 } && char.IsAsciiLetterOrDigit(value[0]) &&
        value.All(character => char.IsAsciiLetterOrDigit(character) || character is '-' or '_' or '.' or ':');

    /// <summary>
    /// Narrower than IsCatalogReference: it allows at most 200 characters and needs one listed
    /// prefix, a colon, and a non-empty tail. For example, "item:potion" passes but "sts2:x" fails.
    /// </summary>
    private static bool IsReference(string? value) => value is { Length: <= 200 } && IsCatalogReference(value) &&
        Regex.IsMatch(value, "\\A(item|character|job|skill|quest|map|recipe|equipment|ability|building|resource):[A-Za-z0-9_.:-]+\\z",
            RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(50));
}

/// <summary>Shared freshness precedence: live beats checkpoint, historical last.</summary>
public static class FactFreshness
{
    /// <summary>Unknown labels carry no process authority.</summary>
    public static int Authority(string? freshness) => freshness?.Trim().ToLowerInvariant() switch
    {
        "live" or "event-live" or "observed-live" or "live-mod-unsaved" or "live-memory-unsaved" => 400,
        "session-checkpoint" => 300,
        "checkpoint" or "observed-checkpoint" or "checkpoint-only" => 200,
        "historical" or "historical-checkpoint" => 100,
        _ => 0
    };
}

/// <summary>
/// /home state for the 3259780/advanced-save-semantics identity. It remains a
/// disabled advanced target.
/// </summary>
public sealed record FinalFantasyResonanceAdvancedReadStatus
{
    /// <summary>
    /// Shared instance; every member returns a constant, so any instance reports the same values.
    /// </summary>
    public static FinalFantasyResonanceAdvancedReadStatus Closed { get; } = new();
    public string GameId => "steam:3259780";
    public string FeatureId => "advanced-save-semantics";
    /// <summary>No reopened or live target.</summary>
    public string Availability => "temporarily-unavailable";
    public string IssuerState => "unissued";
    public bool RequiredForMainline => false;
    public bool RequiredForListing => false;
    /// <summary>
    /// All capability and action flags are false, while ContinueWithAvailableFeatures is true, so
    /// callers proceed without this feature.
    /// </summary>
    public bool CanCollectPath => false;
    public bool CanOpenFilePicker => false;
    public bool CanReadMaterial => false;
    public bool CanIssueApproval => false;
    public bool CanRenderSuccess => false;
    public bool HasEnableAction => false;
    public bool BlocksMainline => false;
    public bool ContinueWithAvailableFeatures => true;
}
