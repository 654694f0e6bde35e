/*
 * Decides whether a downloaded release manifest may be used. It checks the manifest's size and
 * JSON shape, its version format, its optional sequence, a signature policy driven by channel and
 * its ECDSA signature, then rejects anything older than the installed version or the last
 * remembered sequence. Evaluate returns a ReleaseManifestDecision whose RememberSequence flag
 * tells the caller when to call RememberSequence, and ReadSequence reads back the value later
 * passed as lastSeenSequence. TryArtifactSha256 parses the same bytes separately and performs none
 * of Evaluate's uniqueness, version or signature checks. Sentence and Choose turn a decision
 * reason into a localized message.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace GameNavigator.Contracts;

/// <summary>
/// Independent trust policy for the server-hosted live-update JSON.
///
/// The server proves only presentation lineage. The client proves release
/// authenticity and ordering with a pinned public key and a local sequence.
/// </summary>
public static class ReleaseManifestTrust
{
    /// <summary>
    /// Fallback used by SignatureRequired when no stable channel is given and the caller passes no
    /// explicit requireSignature.
    /// </summary>
    public static readonly bool RequireSignature;

    public const string SignatureRuleId = "gn-stable-release-signature-required";
    /// <summary>
    /// 131072 bytes; a manifest that is larger, or empty, is rejected before parsing.
    /// </summary>
    public const int MaximumManifestBytes = 128 * 1024;
    public const string SequenceFileName = "release-sequence.txt";

    /// <summary>
    /// Public ECDSA P-256 key. Its private key is the offline signing key.
    /// </summary>
    public const string PublicKeyPem =
        "-----BEGIN PUBLIC KEY-----\n" +
        "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEHdT6jh64BJY3OR/HAcZqSefBA8d4\n" +
        "idCPOpzN9D7rh1ZvwKb4ivwbDF+dIQzG/FTrwyZKxrpWokpy0RKDoAnLPw==\n" +
        "-----END PUBLIC KEY-----";

    /// <summary>
    /// Checks run in a fixed order and the first failure wins: size, JSON shape and version,
    /// sequence, signature, version rollback, then sequence rollback. Only the two rollback
    /// rejections carry the parsed version and sequence. An unsigned manifest that passes every
    /// check yields UnsignedWarning, and a signed one yields Accepted.
    /// </summary>
    public static ReleaseManifestDecision Evaluate(
        ReadOnlySpan<byte> manifest,
        ReadOnlySpan<byte> signature,
        string installedVersion,
        long lastSeenSequence,
        bool? requireSignature = null,
        string? publicKeyPem = null,
        string? channel = null)
    {
        // A null or blank key argument falls back to the pinned key.
        string publicKey = string.IsNullOrWhiteSpace(publicKeyPem) ? PublicKeyPem : publicKeyPem;
        if (manifest.Length > MaximumManifestBytes || manifest.Length == 0)
            return ReleaseManifestDecision.Reject("bad-manifest");
        // A DER-encoded P-256 signature stays well under 256 bytes, so this only bounds oversized
        // input; an empty signature means unsigned.
        if (signature.Length > 256)
            return ReleaseManifestDecision.Reject("bad-signature");

        JsonDocument document;
        try
        {
            // The span is copied into an array because JsonDocument.Parse takes memory rather than
            // a span; nesting deeper than 16 throws JsonException and becomes bad-manifest.
            document = JsonDocument.Parse(manifest.ToArray(), new JsonDocumentOptions { MaxDepth = 16 });
        }
        catch (JsonException)
        {
            return ReleaseManifestDecision.Reject("bad-manifest");
        }

        using (document)
        {
            JsonElement root = document.RootElement;
            // Duplicate property names anywhere in the tree, compared case-insensitively, are
            // rejected. So is a root that is not an object or that lacks a string version.
            if (!UniqueProperties(root) || root.ValueKind != JsonValueKind.Object ||
                !root.TryGetProperty("version", out JsonElement versionElement) ||
                versionElement.ValueKind != JsonValueKind.String)
            {
                return ReleaseManifestDecision.Reject("bad-manifest");
            }

            string version = versionElement.GetString() ?? "";
            // The version must be MAJOR.MINOR.PATCH with an optional beta.N suffix, such as
            // 1.4.0-beta.3.
            if (!ReleaseVersion.TryParse(version, out ReleaseVersion candidate))
                return ReleaseManifestDecision.Reject("bad-manifest");

            // A missing sequence is allowed and leaves sequence null; a present but invalid one
            // rejects.
            if (!TrySequence(root, out long? sequence))
                return ReleaseManifestDecision.Reject("bad-manifest");

            string? manifestChannel = null;
            // A channel of any non-string kind is ignored rather than rejected.
            if (root.TryGetProperty("channel", out JsonElement channelElement) &&
                channelElement.ValueKind == JsonValueKind.String)
            {
                manifestChannel = channelElement.GetString();
            }

            bool required = SignatureRequired(channel, requireSignature, manifestChannel);
            bool signed = !signature.IsEmpty;
            // A signature that is present but fails to verify rejects the manifest even when no
            // signature is required.
            if (signed && !SignatureMatches(manifest, signature, publicKey))
                return ReleaseManifestDecision.Reject("bad-signature");
            if (!signed && required)
                return ReleaseManifestDecision.Reject("signature-required");

            // If the installed version cannot be parsed, this check is skipped; an equal version
            // passes.
            if (ReleaseVersion.TryParse(installedVersion, out ReleaseVersion installed) &&
                candidate.CompareTo(installed) < 0)
            {
                return ReleaseManifestDecision.Reject(
                    "rollback-version",
                    version,
                    sequence ?? 0);
            }

            // A lastSeenSequence of zero or less disables this check. With 7 remembered, a
            // sequence of 7 or 9 passes, while 5 or a missing sequence is rejected.
            if (lastSeenSequence > 0 && (!sequence.HasValue || sequence.Value < lastSeenSequence))
            {
                return ReleaseManifestDecision.Reject(
                    "rollback-sequence",
                    version,
                    sequence ?? 0);
            }

            // Unsigned manifests that pass every check continue with a warning, but never ask for
            // their sequence to be remembered.
            if (!signed)
            {
                return new ReleaseManifestDecision(
                    ReleaseManifestStatus.UnsignedWarning,
                    "unsigned",
                    version,
                    sequence ?? 0,
                    false);
            }

            // RememberSequence is set only here, for a verified manifest that carries a positive
            // sequence.
            return new ReleaseManifestDecision(
                ReleaseManifestStatus.Accepted,
                "accepted",
                version,
                sequence ?? 0,
                sequence.HasValue && sequence.Value > 0);
        }
    }

    /// <summary>
    /// Finds the SHA-256 listed for fileName in the artifacts array, matching names exactly and
    /// ordinally. It fails when the array is missing, when no entry matches, when the name appears
    /// twice or when the digest is malformed. A non-object root, an entry without fileName, a
    /// matching entry without sha256, or non-string values throw, and the catch turns these into
    /// false.
    /// </summary>
    public static bool TryArtifactSha256(
        ReadOnlySpan<byte> manifest,
        string fileName,
        out string sha256)
    {
        sha256 = "";
        try
        {
            using var document = JsonDocument.Parse(manifest.ToArray(), new JsonDocumentOptions { MaxDepth = 16 });
            JsonElement root = document.RootElement;
            if (!root.TryGetProperty("artifacts", out JsonElement artifacts) ||
                artifacts.ValueKind != JsonValueKind.Array)
            {
                return false;
            }

            string? match = null;
            foreach (JsonElement artifact in artifacts.EnumerateArray())
            {
                if (artifact.GetProperty("fileName").GetString() != fileName)
                    continue;
                string? value = artifact.GetProperty("sha256").GetString();
                // A second entry with the same name fails even if its digest agrees, so the
                // returned digest is never ambiguous.
                if (match is not null || !IsSha256(value))
                    return false;
                match = value;
            }

            if (match is null)
                return false;
            sha256 = match;
            return true;
        }
        catch (Exception exception) when (exception is JsonException or KeyNotFoundException or InvalidOperationException)
        {
            return false;
        }
    }

    /// <summary>
    /// Returns the remembered sequence, or 0 when the file is absent or unreadable, longer than 10
    /// characters after trimming, or not a positive plain decimal. A file holding 42 and a newline
    /// gives 42, while -5 or +5 gives 0 because NumberStyles.None admits digits only.
    /// </summary>
    public static long ReadSequence(string path)
    {
        try
        {
            if (!File.Exists(path))
                return 0;
            string text = File.ReadAllText(path).Trim();
            long value;
            if (text.Length > 0 && text.Length <= 10 &&
                long.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out value) &&
                value > 0)
            {
                return value;
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
        }

        return 0;
    }

    /// <summary>
    /// Stores a positive sequence for later ReadSequence calls; zero or negative values write
    /// nothing, and IO failures propagate to the caller.
    /// </summary>
    public static void RememberSequence(string path, long sequence)
    {
        if (sequence <= 0)
            return;
        // The parent directory is created first so writing into a directory that does not exist
        // yet does not fail.
        string? directory = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(directory))
            Directory.CreateDirectory(directory);
        // The value is written to a side file and moved over the target with overwrite, so the
        // sequence file is replaced by a complete copy rather than rewritten in place.
        string temporary = path + ".tmp";
        File.WriteAllText(temporary, sequence.ToString(CultureInfo.InvariantCulture) + "\n");
        File.Move(temporary, path, true);
    }

    /// <summary>
    /// A stable channel on either the manifest or the caller forces a signature, compared trimmed
    /// and case-insensitively. Otherwise an explicit requireSignature applies, then the
    /// RequireSignature field.
    /// </summary>
    public static bool SignatureRequired(
        string? channel = null,
        bool? requireSignature = null,
        string? manifestChannel = null)
    {
        if (IsStable(manifestChannel) || IsStable(channel))
            return true;
        if (string.IsNullOrWhiteSpace(channel) && IsStable("beta"))
            return true;
        return requireSignature ?? RequireSignature;
    }

    /// <summary>
    /// True only when both versions parse and the candidate is strictly newer; for example, 1.4.0
    /// is newer than 1.4.0-beta.9.
    /// </summary>
    public static bool IsNewerRelease(string candidate, string installed)
    {
        return ReleaseVersion.TryParse(candidate, out ReleaseVersion candidateVersion) &&
               ReleaseVersion.TryParse(installed, out ReleaseVersion installedVersion) &&
               candidateVersion.CompareTo(installedVersion) > 0;
    }

    /// <summary>
    /// False when the installed version does not parse; otherwise a candidate that cannot be parsed
    /// counts as older, as does any candidate strictly below the installed version.
    /// </summary>
    public static bool IsOlderRelease(string candidate, string installed)
    {
        if (!ReleaseVersion.TryParse(installed, out ReleaseVersion installedVersion))
            return false;
        return !ReleaseVersion.TryParse(candidate, out ReleaseVersion candidateVersion) ||
               candidateVersion.CompareTo(installedVersion) < 0;
    }

    private static bool IsStable(string? channel)
    {
        return string.Equals(channel?.Trim(), "stable", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Maps a decision reason to a localized sentence. The three named reasons get their own text,
    /// and every other reason, including bad-manifest, gets the signature-mismatch sentence.
    /// </summary>
    public static string Sentence(string reason, string? locale = null)
    {
        return reason switch
        {
            "rollback-version" or "rollback-sequence" => Choose(
                locale,
                "这份发布清单比这台电脑上已有的版本更旧，下载已停止。",
                "這份發布清單比這台電腦上已有的版本更舊，下載已停止。",
                "This release list is older than the copy on this computer. The download has stopped.",
                "この公開一覧は、このパソコンにある版より古いため、ダウンロードを止めました。",
                "이 배포 목록은 이 컴퓨터에 있는 버전보다 오래되어 다운로드를 멈췄습니다.",
                "Diese Veröffentlichungsliste ist älter als die Fassung auf diesem Computer. Der Download wurde gestoppt.",
                "Cette liste de publication est plus ancienne que la copie de cet ordinateur. Le téléchargement s’est arrêté."),
            "signature-required" => Choose(
                locale,
                "这次发布清单没有签名，下载已停止。",
                "這次發布清單沒有簽名，下載已停止。",
                "This release list has no signature. The download has stopped.",
                "この公開一覧には署名がないため、ダウンロードを止めました。",
                "이번 배포 목록에 서명이 없어 다운로드를 멈췄습니다.",
                "Diese Veröffentlichungsliste hat keine Signatur. Der Download wurde gestoppt.",
                "Cette liste de publication n’a pas de signature. Le téléchargement s’est arrêté."),
            "unsigned" => Choose(
                locale,
                "这次发布清单还没有签名。下载会继续。签名核对尚未强制。",
                "這次發布清單還沒有簽名。下載會繼續。簽名核對尚未強制。",
                "This release list has no signature yet. The download continues. A signature is not required yet.",
                "この公開一覧にはまだ署名がありません。ダウンロードは続きます。署名の確認はまだ必須ではありません。",
                "이번 배포 목록에는 아직 서명이 없습니다. 다운로드는 계속됩니다. 서명 확인은 아직 필수가 아닙니다.",
                "Diese Veröffentlichungsliste hat noch keine Signatur. Der Download geht weiter. Eine Signatur ist noch nicht erforderlich.",
                "Cette liste de publication n’a pas encore de signature. Le téléchargement continue. Une signature n’est pas encore exigée."),
            _ => Choose(
                locale,
                "这次发布清单的签名对不上，下载已停止。",
                "這次發布清單的簽名對不上，下載已停止。",
                "This release list signature does not match. The download has stopped.",
                "この公開一覧の署名が一致しないため、ダウンロードを止めました。",
                "이번 배포 목록의 서명이 맞지 않아 다운로드를 멈췄습니다.",
                "Die Signatur dieser Veröffentlichungsliste stimmt nicht. Der Download wurde gestoppt.",
                "La signature de cette liste de publication ne correspond pas. Le téléchargement s’est arrêté."),
        };
    }

    /// <summary>
    /// Uses the given locale, or the current UI culture name when locale is blank. Chinese tags
    /// containing TW, Hant, HK or MO get the traditional text, so zh-Hant-TW is traditional and
    /// zh-CN simplified. Other tags go by their first two letters: ja-JP gives Japanese, while
    /// pt-BR or an empty culture name falls back to English.
    /// </summary>
    public static string Choose(
        string? locale,
        string simplified,
        string traditional,
        string en,
        string ja,
        string ko,
        string de,
        string fr)
    {
        string current = string.IsNullOrWhiteSpace(locale)
            ? CultureInfo.CurrentUICulture.Name
            : locale.Trim();
        if (current.StartsWith("zh", StringComparison.OrdinalIgnoreCase))
        {
            return current.Contains("TW", StringComparison.OrdinalIgnoreCase) ||
                   current.Contains("Hant", StringComparison.OrdinalIgnoreCase) ||
                   current.Contains("HK", StringComparison.OrdinalIgnoreCase) ||
                   current.Contains("MO", StringComparison.OrdinalIgnoreCase)
                ? traditional
                : simplified;
        }

        string language = current.Length >= 2
            ? current.Substring(0, 2).ToLowerInvariant()
            : current.ToLowerInvariant();
        return language switch
        {
            "ja" => ja,
            "ko" => ko,
            "de" => de,
            "fr" => fr,
            _ => en
        };
    }

    /// <summary>
    /// Parsed release version made of a three-part core and an optional numeric beta tag; build
    /// metadata is dropped.
    /// </summary>
    private readonly record struct ReleaseVersion(int Major, int Minor, int Patch, int? Beta)
    {
        /// <summary>
        /// Trims the text, drops everything after the first plus sign, then splits off a prerelease
        /// at the first hyphen. For example, 1.4.0-beta.3+abc parses to 1, 4, 0 with beta 3, while
        /// 1.4, 1.4.0+ and 1.4.0-rc.1 fail.
        /// </summary>
        public static bool TryParse(string text, out ReleaseVersion version)
        {
            version = default;
            if (string.IsNullOrWhiteSpace(text))
                return false;
            text = text.Trim();
            int build = text.IndexOf('+');
            if (build >= 0)
            {
                if (build == text.Length - 1)
                    return false;
                text = text.Substring(0, build);
            }

            int prerelease = text.IndexOf('-');
            string core = prerelease < 0 ? text : text.Substring(0, prerelease);
            string? beta = prerelease < 0 ? null : text.Substring(prerelease + 1);
            string[] parts = core.Split('.');
            if (parts.Length != 3)
                return false;
            int major;
            int minor;
            int patch;
            if (!TryComponent(parts[0], out major) ||
                !TryComponent(parts[1], out minor) ||
                !TryComponent(parts[2], out patch))
            {
                return false;
            }

            int? betaNumber = null;
            if (beta is not null)
            {
                int number;
                if (!beta.StartsWith("beta.", StringComparison.Ordinal) ||
                    !TryComponent(beta.Substring("beta.".Length), out number))
                {
                    return false;
                }
                betaNumber = number;
            }

            version = new ReleaseVersion(major, minor, patch, betaNumber);
            return true;
        }

        /// <summary>
        /// Compares the core fields in order. A release then outranks any beta of the same core,
        /// and betas compare numerically, so beta.10 is above beta.2.
        /// </summary>
        public int CompareTo(ReleaseVersion other)
        {
            int result;
            result = Major.CompareTo(other.Major);
            if (result != 0) return result;
            result = Minor.CompareTo(other.Minor);
            if (result != 0) return result;
            result = Patch.CompareTo(other.Patch);
            if (result != 0) return result;
            if (Beta is null && other.Beta is null) return 0;
            if (Beta is null) return 1;
            if (other.Beta is null) return -1;
            return Beta.Value.CompareTo(other.Beta.Value);
        }

        /// <summary>
        /// Accepts 1 to 9 digits with no leading zero, except 0 itself, so 007 and signed text fail
        /// and the value always fits in an int.
        /// </summary>
        private static bool TryComponent(string text, out int value)
        {
            value = 0;
            if (text.Length is 0 or > 9 || text.Length > 1 && text[0] == '0')
                return false;
            return int.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out value);
        }
    }

    /// <summary>
    /// Returns false only for a present sequence that is not a JSON integer from 1 to
    /// 2,000,000,000; a quoted 5, or 0, fails.
    /// </summary>
    private static bool TrySequence(JsonElement root, out long? sequence)
    {
        sequence = null;
        if (!root.TryGetProperty("sequence", out JsonElement element))
            return true;
        long value;
        if (element.ValueKind != JsonValueKind.Number ||
            !element.TryGetInt64(out value) ||
            value <= 0 ||
            value > 2_000_000_000)
        {
            return false;
        }
        sequence = value;
        return true;
    }

    /// <summary>
    /// Verifies a DER-form ECDSA signature over the exact manifest bytes with SHA-256; a
    /// CryptographicException or ArgumentException thrown from the key import or the verification
    /// counts as a mismatch.
    /// </summary>
    private static bool SignatureMatches(
        ReadOnlySpan<byte> manifest,
        ReadOnlySpan<byte> signature,
        string pem)
    {
        try
        {
            using (ECDsa ecdsa = ECDsa.Create())
            {
                ecdsa.ImportFromPem(pem.AsSpan());
                return ecdsa.VerifyData(
                    manifest,
                    signature,
                    HashAlgorithmName.SHA256,
                    DSASignatureFormat.Rfc3279DerSequence);
            }
        }
        catch (Exception exception) when (exception is CryptographicException or ArgumentException)
        {
            return false;
        }
    }

    /// <summary>
    /// Requires exactly 64 lowercase hex digits, so a digest containing uppercase digits fails.
    /// </summary>
    private static bool IsSha256(string? value)
    {
        return value is { Length: 64 } &&
               value.All(character => char.IsAsciiHexDigitLower(character));
    }

    /// <summary>
    /// Walks the whole tree recursively and fails on any object with two names that are equal or
    /// differ only in case, such as version and Version.
    /// </summary>
    private static bool UniqueProperties(JsonElement value)
    {
        if (value.ValueKind == JsonValueKind.Object)
        {
            var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (JsonProperty property in value.EnumerateObject())
            {
                if (!names.Add(property.Name) || !UniqueProperties(property.Value))
                    return false;
            }
        }
        else if (value.ValueKind == JsonValueKind.Array)
        {
            foreach (JsonElement item in value.EnumerateArray())
            {
                if (!UniqueProperties(item))
                    return false;
            }
        }
        return true;
    }
}
