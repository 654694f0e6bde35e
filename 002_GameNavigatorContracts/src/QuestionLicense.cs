/*
 * Issues and checks question licenses, each a token of base64url JSON claims, a dot, and a
 * base64url HMAC-SHA256 of those same payload bytes. Sign checks the claims before signing.
 * TryVerify checks the token shape, then the signature, then the claim formats, then the time
 * window. TryReadUnverified only decodes the claims. SameQuestion compares verified claims with
 * request fields, and the records carry bundle requests and replies.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
namespace GameNavigator.Contracts;
public static class QuestionLicense
{
    public const string Schema = "gn-question-license/v1";
    /// <summary>
    /// TryVerify allows an issued-to-expiry span of up to this value plus five seconds.
    /// </summary>
    public static readonly TimeSpan Lifetime = TimeSpan.FromMinutes(30);
    public static string Sign(QuestionLicenseClaims claims, string secret)
    {
        if (!ValidClaims(claims) || string.IsNullOrEmpty(secret)) throw new ArgumentException("Question license claims are incomplete.");
        var payload = Encoding.UTF8.GetBytes(Json.Serialize(claims, false));
        return Base64Url(payload) + "." + Base64Url(HMACSHA256.HashData(Key(secret), payload));
    }
    /// <summary>
    /// Checks no signature and no time, and only requires a Purpose of 1 to 64 characters, so its
    /// claims must not be trusted.
    /// </summary>
    public static bool TryReadUnverified(string token, out QuestionLicenseClaims? claims)
    {
        claims = null;
        if (string.IsNullOrWhiteSpace(token) || token.Length > 4_096) return false;
        var dot = token.IndexOf('.');
        // Requires exactly one dot that is not the first character; an empty part after the dot
        // still passes here.
        if (dot <= 0 || dot != token.LastIndexOf('.')) return false;
        try { claims = JsonSerializer.Deserialize<QuestionLicenseClaims>(FromBase64Url(token[..dot]), Json.Options); } catch (Exception exception) when (exception is FormatException or JsonException) { return false; }
        return claims?.Purpose is { Length: > 0 and <= 64 };
    }
    public static bool TryVerify(string token, string secret, DateTimeOffset now, out QuestionLicenseClaims? claims)
    {
        claims = null;
        if (string.IsNullOrWhiteSpace(token) || token.Length > 4_096 || string.IsNullOrEmpty(secret)) return false;
        var dot = token.IndexOf('.');
        if (dot <= 0 || dot != token.LastIndexOf('.')) return false;
        byte[] payload, signature;
        try { payload = FromBase64Url(token[..dot]); signature = FromBase64Url(token[(dot + 1)..]); } catch (FormatException) { return false; }
        var expected = HMACSHA256.HashData(Key(secret), payload);
        // A signature whose length differs from the 32-byte HMAC is rejected before the
        // constant-time comparison.
        if (signature.Length != expected.Length || !CryptographicOperations.FixedTimeEquals(signature, expected)) return false;
        try { claims = JsonSerializer.Deserialize<QuestionLicenseClaims>(payload, Json.Options); } catch (JsonException) { return false; }
        if (claims == null || !ValidClaims(claims)) return false;
        // Example: IssuedAt 12:00 with ExpiresAt 12:30:05 passes the span check, and 12:30:06
        // fails. IssuedAt up to two minutes ahead of now is tolerated, and a token is already
        // invalid at the instant now equals ExpiresAt.
        if (claims.IssuedAt > now.AddMinutes(2) || claims.ExpiresAt <= now || claims.ExpiresAt - claims.IssuedAt > Lifetime.Add(TimeSpan.FromSeconds(5))) return false;
        return true;
    }
    public static bool SameQuestion(QuestionLicenseClaims claims, string accountId, string installId, string certificateSha256, string gameId, string buildId, string purpose, string packId, string packVersion)
        => claims.AccountId == accountId && claims.InstallId == installId && claims.CertificateSha256 == certificateSha256 && claims.GameId == gameId && claims.BuildId == buildId && claims.Purpose == purpose && claims.PackId == packId && claims.PackVersion == packVersion;
    /// <summary>
    /// Gives 64 lowercase hex characters, matching the 64-length hash fields.
    /// </summary>
    public static string ContentHash(string json) => Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(json)));
    /// <summary>
    /// AccountId must be "acc_" followed by 32 lowercase hex characters, 36 in total. The
    /// certificate hash must be 64 lowercase hex characters, while DecisionHash and KnowledgeHash
    /// are only length-checked.
    /// </summary>
    private static bool ValidClaims(QuestionLicenseClaims claims)
        => claims.Schema == Schema && claims.AccountId is { Length: 36 } && claims.AccountId.StartsWith("acc_", StringComparison.Ordinal) && claims.AccountId[4..].All(static character => "0123456789abcdef".Contains(character)) &&
            claims.InstallId is { Length: >= 8 and <= 128 } && claims.CertificateSha256 is { Length: 64 } && claims.CertificateSha256.All(static character => "0123456789abcdef".Contains(character)) &&
            claims.DecisionHash is { Length: 64 } && claims.KnowledgeHash is { Length: 64 } && claims.GameId is { Length: > 0 and <= 128 } && claims.BuildId is { Length: > 0 and <= 128 } &&
            claims.Purpose is { Length: > 0 and <= 64 } && claims.PackId is { Length: > 0 and <= 128 } && claims.PackVersion is { Length: > 0 and <= 64 } && claims.AccessMode is { Length: > 0 and <= 64 };
    /// <summary>
    /// Prefixing the secret with a fixed label and hashing it yields a 32-byte key tied to this
    /// token kind.
    /// </summary>
    private static byte[] Key(string secret) => SHA256.HashData(Encoding.UTF8.GetBytes("question-license-v1\n" + secret));
    private static string Base64Url(byte[] value) => Convert.ToBase64String(value).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    private static byte[] FromBase64Url(string value)
    {
        var padded = value.Replace('-', '+').Replace('_', '/');
        // Restores the stripped '=': a length of 6 gets two, and 8 gets none. A length of 5 gets
        // three, and decoding then throws FormatException.
        padded = padded.PadRight(padded.Length + ((4 - padded.Length % 4) % 4), '=');
        return Convert.FromBase64String(padded);
    }
}
public sealed record QuestionBundleRequest(string GameId, string BuildId, string Purpose, string InstallId, string CertificateSha256, IReadOnlyList<string> EntityIds, string License, string DecisionHash, string KnowledgeHash);
public sealed record QuestionBundleResponse(string AccessMode, string PackVersion, string License, DateTimeOffset? ExpiresAt, string DecisionHash, string KnowledgeHash, GameNavigationPackDecisionPolicy Decision, GameEntityCatalog Knowledge);
public sealed record QuestionUnchanged(bool Unchanged, string Hash);
