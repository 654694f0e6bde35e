using System.Diagnostics;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace GameNavigator.Contracts;

public static partial class GameNavigationPackTrust
{
    /// <summary>
    /// Checks the pack folder against its signed statement, then the statement's sequence against
    /// the local rollback record. The key is publicKeyPem, else the one LoadVerifiedIndex names.
    /// Every verified file is handed to the callback with its relative path; the bytes are only
    /// lent, so a caller that keeps them copies them. A damaged rollback record is thrown as
    /// TrustStateException rather than reported as Rejected.
    /// </summary>
    private static PackTrustDiagnostic VerifyDirectoryCore(string directory, string dataRoot, string packId, string? gameId,
        string? version, string? build, bool? enforce, string? publicKeyPem, Action<PackTrustDiagnostic>? diagnostic,
        bool traceOnlyUnsigned, bool journalProjection, Action<string, ReadOnlySpan<byte>>? verified)
    {
        var result = PackTrustDiagnostic.Rejected;
        try
        {
            result = VerifyPack(directory, dataRoot, packId, gameId, version, build, enforce, publicKeyPem,
                traceOnlyUnsigned, journalProjection, verified);
        }
        catch (Exception exception) when (exception is InvalidDataException or JsonException or FormatException
            or CryptographicException or ArgumentException or UnauthorizedAccessException
            || exception is IOException and not TrustStateException) { }
        diagnostic?.Invoke(result);
        return result;
    }

    private static PackTrustDiagnostic VerifyPack(string directory, string dataRoot, string packId, string? gameId,
        string? version, string? build, bool? enforce, string? publicKeyPem, bool traceOnlyUnsigned, bool journalProjection,
        Action<string, ReadOnlySpan<byte>>? verified)
    {
        RejectLinks(directory);
        var signaturePath = Path.Combine(directory, SignatureFile);
        if (!File.Exists(signaturePath))
        {
            if (enforce ?? Enforce) return PackTrustDiagnostic.Rejected;
            if (!traceOnlyUnsigned) Trace.WriteLine("UnsignedWarning", "PackTrust");
            return PackTrustDiagnostic.UnsignedWarning;
        }
        var envelope = ReadUnique<PackSignatureEnvelope>(ReadBounded(signaturePath, 131072L));
        var statementBytes = Convert.FromBase64String(envelope.Statement);
        using (var key = ECDsa.Create())
        {
            key.ImportFromPem(publicKeyPem ?? IndexTestContext.Value?.PublicKeyPem ?? ReleaseManifestTrust.PublicKeyPem);
            if (!key.VerifyData(statementBytes, Convert.FromBase64String(envelope.Signature), HashAlgorithmName.SHA256,
                DSASignatureFormat.Rfc3279DerSequence)) return PackTrustDiagnostic.Rejected;
        }
        var statement = ReadUnique<PackStatement>(statementBytes);
        var files = statement.Files ?? [];
        if (statement.Purpose != Purpose || statement.Schema != 1 || statement.PackId != packId
            || gameId is not null && statement.GameId != gameId || version is not null && statement.Version != version
            || build is not null && !(statement.Builds ?? []).Contains(build) || statement.Sequence <= 0
            || files.Any(file => file is null || !SafePath(file.Path) || !Regex.IsMatch(file.Sha256 ?? "", "\\A[a-f0-9]{64}\\z")
                || file.SizeBytes < 0)
            || files.Select(file => file.Path).Distinct(StringComparer.Ordinal).Count() != files.Length
            || files.Sum(file => file.SizeBytes) > MaxBytes) return PackTrustDiagnostic.Rejected;

        // The folder may hold the signed files, the signature and the installation record; a
        // journal projection holds its receipt instead and may lack signed files.
        var allowed = files.Select(file => file.Path).Append(SignatureFile)
            .Append(journalProjection ? ".journal-index-receipt.json" : InstallationFile).ToHashSet(StringComparer.Ordinal);
        foreach (var present in Directory.EnumerateFiles(directory, "*", SearchOption.AllDirectories))
            if (!allowed.Contains(Path.GetRelativePath(directory, present).Replace(Path.DirectorySeparatorChar, '/')))
                return PackTrustDiagnostic.Rejected;
        foreach (var file in files)
        {
            var path = Path.Combine(directory, file.Path.Replace('/', Path.DirectorySeparatorChar));
            if (journalProjection && !File.Exists(path)) continue;
            var bytes = ReadBounded(path, file.SizeBytes);
            if (bytes.Length != file.SizeBytes || Convert.ToHexStringLower(SHA256.HashData(bytes)) != file.Sha256)
                return PackTrustDiagnostic.Rejected;
            verified?.Invoke(file.Path, bytes);
        }

        // Rollback guard: a pack never goes back to a lower sequence, nor to another statement
        // under the same sequence. The lock file outlives every check, so its presence says the
        // state was written before.
        var trustRoot = Path.Combine(dataRoot, "packs", "trust");
        Directory.CreateDirectory(trustRoot);
        var statePath = Path.Combine(trustRoot, packId + ".json");
        var anchorPath = statePath + ".anchor";
        var lockPath = statePath + ".lock";
        var initialized = File.Exists(lockPath);
        var digest = Convert.ToHexStringLower(SHA256.HashData(statementBytes));
        using (AcquireTrustLock(lockPath))
        {
            var state = ReadState(statePath, anchorPath, initialized, out var repairing);
            if (state is not null && (statement.Sequence < state.Sequence
                || statement.Sequence == state.Sequence && digest != state.Digest)) return PackTrustDiagnostic.Rejected;
            if (state is null || repairing || statement.Sequence > state.Sequence)
            {
                var body = JsonSerializer.Serialize(new SequenceState(statement.Sequence, digest), Options);
                AtomicWrite(statePath, body);
                AtomicWrite(anchorPath, body);
            }
        }
        return PackTrustDiagnostic.Accepted;
    }

    private static T ReadUnique<T>(byte[] rawBytes)
    {
        // Duplicate keys are rejected before deserializing, since the serializer would otherwise
        // keep one of them silently.
        using (var document = JsonDocument.Parse(rawBytes)) RequireUnique(document.RootElement);
        return JsonSerializer.Deserialize<T>(rawBytes, Options) ?? throw new InvalidDataException();
    }
}
