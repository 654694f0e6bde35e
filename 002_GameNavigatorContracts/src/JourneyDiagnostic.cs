using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace GameNavigator.Contracts;

/// <summary>
/// A minimal, validated description of where a login, install, or runtime journey stopped.
/// This type records the stopped boundary and how it ended. It does not contain browser JavaScript
/// or prove which target page, DOM element, SDK callback, install step, or launch boundary ran.
/// Unknown or unsafe values are not coerced into an explanation.
/// </summary>
public sealed record JourneyDiagnostic(
    string EventId, string Product, string Area, string Operation, string Stage,
    string Outcome, string Code, string Version, DateTimeOffset At, string InstallKey = "",
    bool Rehearsal = false, string Source = "client")
{
    /// <summary>
    /// The "N" format gives 32 lowercase hex digits with no hyphens, matching the EventId rule in
    /// Valid.
    /// </summary>
    public static string NewId() => Guid.NewGuid().ToString("N");

    /// <summary>
    /// Hashes a private identifier into a stable 64-character hexadecimal reference.
    /// </summary>
    public static string Reference(string opaqueId) =>
        Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(opaqueId)));

    /// <summary>
    /// Version is always the built-in ProductVersion and At is UtcNow, so a created diagnostic
    /// passes the time window when checked soon after.
    /// </summary>
    public static JourneyDiagnostic Create(string product, string area, string operation,
        string stage, string outcome, string code, string installKey = "",
        bool rehearsal = false) =>
        new(NewId(), product, area, operation, stage, outcome, code, ProductVersion,
            DateTimeOffset.UtcNow, installKey, rehearsal);

    static string ProductVersion => "1.0.0-beta.424";

    /// <summary>True only when every opaque reference, vocabulary value, bound, and source is well formed.</summary>
    public bool Valid(DateTimeOffset now, bool fromClient = true)
    {
        // EventId must match NewId's 32-digit lowercase form. Operation accepts either 32 or 64
        // lowercase hex digits, so a Reference hash (64) also passes.
        bool idsOk = Regex.IsMatch(EventId ?? "", @"\A[0-9a-f]{32}\z")
            && Regex.IsMatch(Operation ?? "", @"\A(?:[0-9a-f]{32}|[0-9a-f]{64})\z");
        // Area and Stage are checked twice: first against the global stage list, then per area, so
        // "launch" passes for install and runtime but fails for login.
        bool areaStageOk = idsOk
            && Product is "navigator" or "play" or "site" or "server"
            && Area is "login" or "pairing" or "install" or "runtime" or "telemetry"
            && Stage is "created" or "connect" or "confirm" or "extract" or "page" or "email-send"
                or "email-verify" or "provider" or "download" or "result" or "verify" or "launch"
                or "record" or "claim" or "write" or "run"
            && Area switch
            {
                "login" => Stage is "created" or "page" or "email-send" or "email-verify" or "provider" or "result",
                "pairing" => Stage is "claim" or "connect" or "confirm",
                "install" => Stage is "download" or "verify" or "extract" or "write" or "launch",
                "runtime" => Stage is "launch" or "run",
                "telemetry" => Stage == "record",
                _ => false
            };
        // The Outcome, Code and Version checks are only evaluated once the id, product, area and
        // stage checks pass; any false value short-circuits the rest.
        bool ok = areaStageOk && Outcome is "observed" or "failed" or "cancelled" or "recovered" or "unknown"
            && Code is "none" or "network" or "timeout" or "invalid" or "expired" or "storage" or "unknown" or "integrity"
                or "permission" or "unexpected" or "incomplete" or "unavailable" or "rate-limited" or "unauthorized" or "mismatch" or "not-confirmed"
            && Version is not null
            && (Version == "unknown" || Regex.IsMatch(Version, @"\A[0-9]+\.[0-9]+\.[0-9]+(?:-[a-z]+\.[0-9]+)?\z"))
            && Version.Length <= 64
            && (InstallKey == "" || Regex.IsMatch(InstallKey ?? "", @"\Ains_[0-9a-f]{32}\z"))
            && At > now.AddDays(-30) && At <= now.AddMinutes(5)
            && Source is "server" or "client";
        // Clients may describe their workflow-local outcome. Affected-product claims and
        // pairing recovery are never accepted from clients.
        return ok && (!fromClient || (Source == "client"
            && Product is "navigator" or "play"
            && Area is "install" or "runtime" or "pairing"))
            && (!fromClient || Area != "pairing" || Outcome != "recovered");
    }

    public static bool TryRead(JsonElement json, out JourneyDiagnostic value, bool fromClient = true)
    {
        // On every false return value stays null despite the non-nullable signature; callers must
        // check the result first.
        value = null!;
        // Any property outside the known camelCase names rejects the whole object before
        // deserialization, so extra fields are never silently dropped.
        if (json.ValueKind != JsonValueKind.Object || json.EnumerateObject().Any(p => p.Name is not
            ("eventId" or "product" or "outcome" or "version" or "area" or "code" or "operation"
            or "rehearsal" or "stage" or "at" or "installKey" or "source"))) return false;
        // A JsonException yields false. Other exceptions from Json.Options converters are not
        // caught here and reach the caller.
        try { value = JsonSerializer.Deserialize<JourneyDiagnostic>(json, Json.Options)!; }
        catch (JsonException) { return false; }
        // The clock is read at parse time, so At must fall after 30 days ago and at most 5 minutes
        // ahead of that moment.
        return value is not null && value.Valid(DateTimeOffset.UtcNow, fromClient);
    }

    /// <summary>
    /// Maps an exception to a safe, non-identifying diagnostic code.
    /// </summary>
    public static string ErrorCode(Exception error) => error switch
    {
        OperationCanceledException => "timeout",
        HttpRequestException => "network",
        UnauthorizedAccessException => "permission",
        InvalidDataException => "integrity",
        IOException => "storage",
        _ => "unexpected"
    };
}
