/*
 * Holds per-phase snapshot timings and reads single timing values back from response headers named
 * with a shared prefix. Also validates static target references against a fixed entity-type
 * vocabulary and name rules.
 */
namespace GameNavigator.Contracts;

public sealed record SnapshotTimings(
    long IdentityMilliseconds,
    long PermitIssueMilliseconds,
    long PlayRoundTripMilliseconds,
    long BodyReadMilliseconds,
    long DecodeValidateMilliseconds,
    long PersistMilliseconds,
    long TotalMilliseconds,
    long ExportMilliseconds,
    long WireBytes,
    long? PlayIdentityMilliseconds = null,
    long? PlayConsumeMilliseconds = null,
    long? PlayCaptureMilliseconds = null,
    long? PlayBundleMilliseconds = null,
    long? PlayFinishMilliseconds = null);

/// <summary>
/// Exact timing response headers, named Prefix + phase.
/// </summary>
public static class SnapshotTimingHeaders
{
    public const string Prefix = "X-GN-Snapshot-Ms-";

    public static long? Read(HttpResponseMessage response, string phase)
    {
        if (!response.Headers.TryGetValues(Prefix + phase, out var values))
        {
            return null;
        }

        var array = values.ToArray();
        // Accepts only one header value made of plain digits within 0..120000. NumberStyles.None
        // rejects signs and spaces, so "42" gives 42, while "+42", " 42", "-1", "120001" or a
        // repeated header give null.
        return array.Length == 1 && long.TryParse(array[0], System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var value) &&
            value is >= 0 and <= 120_000
            ? value
            : null;
    }
}

/// <summary>
/// Fixed target vocabulary; any other entity type is rejected.
/// </summary>
public static class StaticTargetNames
{
    public static bool ReviewedType(string type) => type is "boss" or "wire";

    public static IEnumerable<string> Enumerate(GameStaticTargetReference target) =>
        new[] { target.DisplayName }.Concat(target.Aliases ?? []);

    public static bool Valid(GameStaticTargetReference target)
    {
        // A null alias list passes this check, because the lifted comparison null > 8 is false.
        if (!ReviewedType(target.EntityType) || target.Aliases?.Count > 8)
        {
            return false;
        }

        var names = Enumerate(target).ToArray();
        // Names are compared ignoring case, so an alias "Boss" beside the display name "boss"
        // counts as a duplicate and fails.
        return names.All(n => !string.IsNullOrWhiteSpace(n) && n.Length <= 128 && n == n.Trim() && !n.Any(char.IsControl)) &&
            names.Distinct(StringComparer.OrdinalIgnoreCase).Count() == names.Length;
    }
}
