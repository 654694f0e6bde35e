/*
 * Verifies navigation pack directories against a public key and caches the outcome for index files
 * so repeated loads skip full verification. LoadVerifiedIndex resolves a data root, key and
 * enforcement flag into a cache key, then fingerprints the pack tree and the local trust files. It
 * reuses a cached result while that fingerprint is unchanged, and otherwise runs VerifyDirectory
 * under a per-key lock. ReadVerifiedFile runs enforced verification and keeps one file's bytes
 * from the verification callback. The remaining helpers read the sequence and anchor trust
 * records, bound file sizes, reject links and produce localized failure messages.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace GameNavigator.Contracts;

public static partial class GameNavigationPackTrust
{
    public const string SignatureFile = "pack-signature.json";
    public const string InstallationFile = ".game-navigation-pack.json";
    public const string Purpose = "game-navigator-pack-v1";
    /// <summary>
    /// Upper bound for the maximumBytes argument of ReadVerifiedFile.
    /// </summary>
    private const long MaxBytes = 67108864L;
    private static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// One entry per distinct key (directory, data root, public key, enforcement), shared by all
    /// threads that load that index.
    /// </summary>
    private static readonly ConcurrentDictionary<IndexCacheKey, IndexCacheEntry> IndexCache = new();
    /// <summary>
    /// Full directory paths whose unsigned warning has already been traced, so each directory warns
    /// at most once per process.
    /// </summary>
    private static readonly ConcurrentDictionary<string, byte> UnsignedIndexTraced = new(StringComparer.Ordinal);
    /// <summary>
    /// Flows with the async context; when set, it overrides the path, data root, key, enforcement
    /// and clock, and supplies hooks that observe verification.
    /// </summary>
    internal static readonly AsyncLocal<IndexVerificationTestContext?> IndexTestContext = new();

    /// <summary>
    /// True when ReleaseManifestTrust demands signatures or the environment variable is exactly
    /// "1"; any other value leaves enforcement to the first check.
    /// </summary>
    public static bool Enforce => ReleaseManifestTrust.SignatureRequired() ||
        Environment.GetEnvironmentVariable("GAME_NAVIGATOR_REQUIRE_SIGNED_RELEASE") == "1";
    public static string Sentence(string? locale = null) => ReleaseManifestTrust.Choose(locale,
        "领航包无法验证，请更新领航包", "領航包無法驗證，請更新領航包",
        "The navigation pack could not be verified. Please update it.",
        "ナビゲーションパックを検証できません。パックを更新してください。",
        "내비게이션 팩을 확인할 수 없습니다. 팩을 업데이트해 주세요.",
        "Das Navigationspaket konnte nicht überprüft werden. Bitte aktualisiere es.",
        "Le pack de navigation ne peut pas être vérifié. Veuillez le mettre à jour.");
    public static string TrustStateSentence(string? locale = null) => ReleaseManifestTrust.Choose(locale,
        "本机领航包验证记录损坏，无法安全恢复。请联系支持修复。",
        "本機領航包驗證記錄損壞，無法安全復原。請聯絡支援修復。",
        "The local navigation pack verification record is damaged and could not be safely recovered. Please contact support for repair.",
        "この端末のナビゲーションパック検証記録が破損しており、安全に復旧できません。サポートに修復を依頼してください。",
        "이 기기의 내비게이션 팩 확인 기록이 손상되어 안전하게 복구할 수 없습니다. 지원팀에 복구를 요청해 주세요.",
        "Der lokale Prüfdatensatz des Navigationspakets ist beschädigt und konnte nicht sicher wiederhergestellt werden. Bitte kontaktiere den Support zur Reparatur.",
        "Le registre local de vérification du pack de navigation est endommagé et n’a pas pu être restauré en toute sécurité. Veuillez contacter l’assistance pour le réparer.");

    /// <summary>
    /// Derives from IOException so existing IOException handlers still catch it; FailureSentence
    /// looks for it to choose the repair message.
    /// </summary>
    private sealed class TrustStateException(Exception inner) : IOException("Local pack trust state requires repair.", inner);
    /// <summary>
    /// Shape of the state and anchor records; ReadSequence requires Sequence above zero and Digest
    /// as 64 lowercase hex characters.
    /// </summary>
    private sealed record SequenceState(long Sequence, string Digest);
    internal sealed record IndexVerificationTestContext(string? Path, string DataRoot, string PublicKeyPem, bool Enforce,
        Action<string>? PayloadHashed = null, Action? FullVerification = null, Action<PackTrustDiagnostic>? Diagnostic = null, TimeProvider? Time = null);
    public static string FailureSentence(Exception exception, string? locale = null)
    {
        // Walks the whole InnerException chain, so a TrustStateException wrapped by outer layers
        // still yields the repair message rather than the generic one.
        for (var value = exception; value is not null; value = value.InnerException)
        {
            if (value is TrustStateException) return TrustStateSentence(locale);
        }
        return Sentence(locale);
    }
    /// <summary>
    /// Matches a line starting "supported_builds:" followed by either a one-line bracket list or
    /// indented dash items, then keeps the distinct digit runs sorted ordinally; "[300, 12, 300]"
    /// gives ["12", "300"], and a missing key gives an empty array.
    /// </summary>
    public static string[] ManifestBuilds(string manifest) => Regex.Matches(
        Regex.Match(manifest, @"(?m)^supported_builds:[ \t]*(\[[^\]\r\n]*\]|(?:\r?\n[ \t]+-[^\r\n]*)+)").Value,
        "[0-9]+").Select(m => m.Value).Distinct(StringComparer.Ordinal).Order(StringComparer.Ordinal).ToArray();
    public static PackTrustDiagnostic VerifyDirectory(string directory, string dataRoot, string packId, string? gameId = null, string? version = null,
        string? build = null, bool? enforce = null, string? publicKeyPem = null, Action<PackTrustDiagnostic>? diagnostic = null,
        bool traceOnlyUnsigned = false, bool journalProjection = false) => VerifyDirectoryCore(directory, dataRoot, packId, gameId, version, build, enforce, publicKeyPem, diagnostic, traceOnlyUnsigned, journalProjection, null);
    public static byte[] ReadVerifiedFile(string directory, string dataRoot, string packId, string gameId, string version, string build,
        string relativePath, int maximumBytes)
    {
        // The path must pass SafePath and the limit must lie between 1 and MaxBytes.
        if (!SafePath(relativePath) || maximumBytes <= 0 || maximumBytes > MaxBytes) throw new InvalidDataException();
        byte[]? captured = null;
        try
        {
            // Enforcement is forced on; the callback sees each verified file and copies only the
            // one whose relative path matches, failing as soon as it exceeds the limit.
            if (VerifyDirectoryCore(directory, dataRoot, packId, gameId, version, build, true, null, null, false, false, (path, bytes) =>
            {
                if (path != relativePath) return;
                if (bytes.Length > maximumBytes) throw new InvalidDataException();
                captured = bytes.ToArray();
            }) != PackTrustDiagnostic.Accepted || captured is null) throw new InvalidDataException();
            var value = captured;
            // Clearing the local hands the array to the caller, so the finally block zeroes the
            // copy only on failure paths.
            captured = null;
            return value;
        }
        finally { if (captured is not null) CryptographicOperations.ZeroMemory(captured); }
    }

    public static void VerifyIndexPath(string path)
    {
        // The loader simply reports true and the fallback reports false, so any unavailable index
        // becomes an exception carrying the generic sentence.
        if (!LoadVerifiedIndex(path, _ => true, () => false)) throw new InvalidDataException(Sentence());
    }

    /// <summary>
    /// Opens the lock file with FileShare.None and retries IOException for up to two seconds,
    /// sleeping at most 20 ms and at least 1 ms; at 1995 ms elapsed it sleeps 5 ms, and after two
    /// seconds the IOException propagates.
    /// </summary>
    private static FileStream AcquireTrustLock(string path)
    {
        var timer = Stopwatch.StartNew();
        while (true)
        {
            try { return new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); }
            catch (IOException) when (timer.Elapsed < TimeSpan.FromSeconds(2))
            {
                Thread.Sleep(TimeSpan.FromMilliseconds(Math.Min(20, Math.Max(1, 2000 - timer.Elapsed.TotalMilliseconds))));
            }
        }
    }

    /// <summary>
    /// With neither file present the result is null, unless initialized is set. A state file
    /// without an anchor, or a state sequence ahead of the anchor, means an interrupted update and
    /// sets repairing. Every other mismatch is corruption, and all failures come out as
    /// TrustStateException.
    /// </summary>
    private static SequenceState? ReadState(string state, string anchor, bool initialized, out bool repairing)
    {
        repairing = false;
        try
        {
            RejectLinks(state);
            RejectLinks(anchor);
            // A directory standing where a record file belongs is treated as corruption.
            if (Directory.Exists(state) || Directory.Exists(anchor)) throw new InvalidDataException();
            var hasState = File.Exists(state);
            var hasAnchor = File.Exists(anchor);
            if (!hasState && !hasAnchor)
            {
                if (initialized) throw new InvalidDataException();
                return null;
            }
            var stateValue = ReadSequence(state);
            if (!hasAnchor)
            {
                if (initialized) throw new InvalidDataException();
                repairing = true;
                return stateValue;
            }
            var anchorValue = ReadSequence(anchor);
            // Record equality compares both Sequence and Digest.
            if (stateValue == anchorValue) return stateValue;
            // State 5 against anchor 5 with different digests, or state 4 against anchor 5,
            // throws; state 6 against anchor 5 returns the state and marks it as repairing.
            if (stateValue.Sequence <= anchorValue.Sequence) throw new InvalidDataException();
            repairing = true;
            return stateValue;
        }
        catch (Exception exception) when (exception is InvalidDataException or IOException or UnauthorizedAccessException or JsonException or ArgumentException)
        {
            throw new TrustStateException(exception);
        }
    }

    private static SequenceState ReadSequence(string path)
    {
        var value = ReadUnique<SequenceState>(ReadBounded(path, 4096));
        // A null digest is tested as empty and fails; \A and \z reject even a trailing newline.
        if (value is null || value.Sequence <= 0 || !Regex.IsMatch(value.Digest ?? "", "\\A[a-f0-9]{64}\\z"))
            throw new InvalidDataException();
        return value;
    }

    private static void AtomicWrite(string path, string body)
    {
        // The temporary name sits beside the target so the final move stays within one directory.
        var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                stream.Write(Encoding.UTF8.GetBytes(body));
                // Flushing to disk before the move ensures the renamed file already holds the
                // complete body.
                stream.Flush(true);
            }
            File.Move(temp, path, true);
        }
        finally { if (File.Exists(temp)) File.Delete(temp); }
    }
    /// <summary>
    /// Segments split on '/' must be non-empty, neither "." nor "..", and use only ASCII letters,
    /// digits, '-', '.' and '_'; "maps/a.json" passes, while "maps//a.json" and "a\\b" fail.
    /// </summary>
    private static bool SafePath(string path) => !string.IsNullOrEmpty(path) && path.Length <= 240 && path.Split('/').All(p => p.Length > 0 && p is not "." and not ".." && p.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '.' or '_'));
    private static byte[] ReadBounded(string path, long limit)
    {
        RejectLinks(path);
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        // Length is checked up front and again while copying, since the file can grow after Length
        // is read.
        if (stream.Length > limit) throw new InvalidDataException();
        using var output = new MemoryStream();
        var buffer = new byte[81920];
        int read;
        while ((read = stream.Read(buffer)) > 0)
        {
            if (output.Length + read > limit) throw new InvalidDataException();
            output.Write(buffer, 0, read);
        }
        return output.ToArray();
    }
    /// <summary>
    /// Checks the path itself, then every entry beneath it recursively when it is a directory.
    /// </summary>
    private static void RejectLinks(string path)
    {
        CheckLink(path);
        if (!Directory.Exists(path)) return;
        foreach (var item in new DirectoryInfo(path).EnumerateFileSystemInfos())
        {
            if (item.LinkTarget is not null) throw new InvalidDataException();
            if (item is DirectoryInfo directory) RejectLinks(directory.FullName);
        }
    }
    private static void CheckLink(string path)
    {
        if (new FileInfo(path).LinkTarget is not null) throw new InvalidDataException();
    }
    private static void RequireUnique(JsonElement value)
    {
        if (value.ValueKind == JsonValueKind.Object)
        {
            // Names compare case-insensitively, so {"a":1,"A":2} is rejected at any depth.
            var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var child in value.EnumerateObject())
            {
                if (!names.Add(child.Name)) throw new InvalidDataException();
                RequireUnique(child.Value);
            }
        }
        else if (value.ValueKind == JsonValueKind.Array)
            foreach (var child in value.EnumerateArray()) RequireUnique(child);
    }

    public static T LoadVerifiedIndex<T>(string path, Func<string, T> load, Func<T> unavailable)
    {
        IndexCacheEntry? entry = null;
        IndexCacheState? captured = null;
        // Read before the try so the catch block can timestamp a demoted state.
        var testTime = IndexTestContext.Value?.Time ?? TimeProvider.System;
        try
        {
            var test = IndexTestContext.Value;
            path = test?.Path ?? path;
            if (path is null) return unavailable();
            path = Path.GetFullPath(path);
            var directory = Path.GetDirectoryName(path)!;
            var directoryInfo = new DirectoryInfo(directory);
            // For an installed index at R/x/current/games/g/index.json, the data root is R, four
            // parents above the index directory; other layouts use GAMENAVIGATOR_HOME or
            // LocalApplicationData.
            var isInstalled = directoryInfo.Parent?.Name == "games" && directoryInfo.Parent.Parent?.Name == "current";
            var dataRoot = test?.DataRoot ?? (!isInstalled
                ? Environment.GetEnvironmentVariable("GAMENAVIGATOR_HOME") ?? Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GameNavigator")
                : directoryInfo.Parent!.Parent!.Parent!.Parent!.FullName);
            // A test context may replace the embedded key; enforcement is on when either the
            // global switch or the test context asks for it.
            var key = new IndexCacheKey(directory, Path.GetFullPath(dataRoot),
                test?.PublicKeyPem ?? "-----BEGIN PUBLIC KEY-----\nMFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEHdT6jh64BJY3OR/HAcZqSefBA8d4\nidCPOpzN9D7rh1ZvwKb4ivwbDF+dIQzG/FTrwyZKxrpWokpy0RKDoAnLPw==\n-----END PUBLIC KEY-----",
                Enforce || (test?.Enforce ?? false));
            entry = IndexCache.GetOrAdd(key, _ => new IndexCacheEntry());
            var fingerprint = Fingerprint(key);
            // Lock-free first check; the fingerprint and state are recomputed under Gate because
            // another thread may have finished verifying meanwhile.
            var state = Volatile.Read(ref entry.State);
            if (!Reusable(state, fingerprint, testTime))
            {
                lock (entry.Gate)
                {
                    fingerprint = Fingerprint(key);
                    state = Volatile.Read(ref entry.State);
                    if (!Reusable(state, fingerprint, testTime))
                    {
                        try
                        {
                            // Lets tests count how often full verification runs.
                            test?.FullVerification?.Invoke();
                            // Journal projections are verified with a pinned build and the journal
                            // projection flag.
                            var result = VerifyDirectory(directory, key.DataRoot, "steam-292030",
                                build: IsJournalProjection(directory) ? "25773555" : null, publicKeyPem: key.PublicKey,
                                enforce: key.Enforce, traceOnlyUnsigned: true, journalProjection: IsJournalProjection(directory));
                            // The tree is fingerprinted before and after verification; if the
                            // payload changed meanwhile the result may describe different files,
                            // so it is rejected rather than cached. A rejected pack takes the same path.
                            var confirmed = Fingerprint(key);
                            if (confirmed.Payload != fingerprint.Payload || result == PackTrustDiagnostic.Rejected) throw new InvalidDataException();
                            if (result == PackTrustDiagnostic.UnsignedWarning) TraceUnsignedIndexOnce(directory);
                            // Caches acceptance against the post-verification fingerprint,
                            // including any trust-state files that verification changed.
                            state = new(confirmed, true, testTime.GetTimestamp());
                        }
                        catch (Exception exception) when (RecoverableIndexFailure(exception))
                        {
                            Trace.WriteLine("Rejected", "PackTrust");
                            try
                            {
                                var latest = Fingerprint(key);
                                // Adopts the newer fingerprint only when the pack payload is
                                // unchanged, so trust-file updates made during the failed run do
                                // not stop the rejection from being reused.
                                if (latest.Payload == fingerprint.Payload) fingerprint = latest;
                            }
                            catch (Exception recordingException) when (RecoverableIndexFailure(recordingException)) { }
                            // A rejection is cached too; Reusable honours it for five seconds
                            // before verifying again.
                            state = new(fingerprint, false, testTime.GetTimestamp());
                        }
                        Volatile.Write(ref entry.State, state);
                    }
                }
            }
            if (state is null || !state.Accepted) return unavailable();
            // Remembered so a failing loader can demote exactly this state.
            captured = state;
            return load(path);
        }
        catch (Exception exception) when (RecoverableIndexFailure(exception))
        {
            if (entry is not null && captured is not null)
                Interlocked.CompareExchange(ref entry.State, new(captured.Fingerprint, false, testTime.GetTimestamp()), captured);
            return unavailable();
        }
    }

    public static void TraceUnsignedIndexOnce(string directory)
    {
        // TryAdd succeeds only for the first caller per full path, so the trace and diagnostic
        // hook fire once.
        if (!UnsignedIndexTraced.TryAdd(Path.GetFullPath(directory), 0)) return;
        Trace.WriteLine("UnsignedWarning", "PackTrust");
        IndexTestContext.Value?.Diagnostic?.Invoke(PackTrustDiagnostic.UnsignedWarning);
    }

    /// <summary>
    /// A receipt without the installation record marks a journal projection.
    /// </summary>
    private static bool IsJournalProjection(string directory) =>
        File.Exists(Path.Combine(directory, ".journal-index-receipt.json")) &&
        !File.Exists(Path.Combine(directory, InstallationFile));

    /// <summary>
    /// Accepted states are reused for as long as the fingerprint matches; a rejection made at t is
    /// reused at t+3s but re-verified at t+6s.
    /// </summary>
    private static bool Reusable(IndexCacheState? state, IndexFingerprint fingerprint, TimeProvider time) =>
        state is not null && state.Fingerprint == fingerprint &&
        (state.Accepted || time.GetElapsedTime(state.CheckedAt) < TimeSpan.FromSeconds(5));
    /// <summary>
    /// Walks the tree with an explicit stack, listing each directory's children in ordinal name
    /// order. Each entry records its length-prefixed relative path, write time, kind and file size,
    /// which keeps names containing '|' unambiguous. Links or more than 512 entries throw.
    /// </summary>
    private static IndexFingerprint Fingerprint(IndexCacheKey key)
    {
        var root = key.Directory;
        var entries = new StringBuilder(root);
        var stack = new Stack<DirectoryInfo>(); stack.Push(new DirectoryInfo(root));
        var count = 0; while (stack.TryPop(out var directory))
        {
            if (directory.LinkTarget is not null) throw new InvalidDataException();
            foreach (var item in directory.GetFileSystemInfos().OrderBy(i => i.Name, StringComparer.Ordinal))
            {
                if (++count > 512 || item.LinkTarget is not null) throw new InvalidDataException();
                var relative = Path.GetRelativePath(root, item.FullName);
                entries.Append('\n').Append(relative.Length).Append(':').Append(relative).Append('|').Append(item.LastWriteTimeUtc.Ticks);
                if (item is FileInfo file) entries.Append("|file|").Append(file.Length);
                else if (item is DirectoryInfo child) { entries.Append("|directory"); stack.Push(child); }
            }
        }
        var signature = Path.Combine(root, SignatureFile);
        // Hashing the signature contents catches edits that keep the same size and write time.
        entries.Append("\nsignature|").Append(File.Exists(signature) ? Convert.ToHexStringLower(SHA256.HashData(ReadBounded(signature, 131072L))) : "missing");
        var trust = new StringBuilder();
        var trustRoot = Path.Combine(key.DataRoot, "packs", "trust");
        // Only these three trust files feed the TrustState half; a missing file records length -1.
        foreach (var name in new[] { "steam-292030.json", "steam-292030.json.anchor", "steam-292030.json.lock" })
        {
            var item = new FileInfo(Path.Combine(trustRoot, name));
            if (item.LinkTarget is not null || Directory.Exists(item.FullName)) throw new InvalidDataException();
            trust.Append(name).Append('|').Append(item.Exists ? item.Length : -1).Append('|').Append(item.LastWriteTimeUtc.Ticks).Append('\n');
        }
        return new(entries.ToString(), trust.ToString());
    }

    /// <summary>
    /// Every exception except these three process-level failures makes the index unavailable
    /// instead of propagating.
    /// </summary>
    private static bool RecoverableIndexFailure(Exception exception) =>
        exception is not (OutOfMemoryException or StackOverflowException or AccessViolationException);

    private readonly record struct IndexCacheKey(string Directory, string DataRoot, string PublicKey, bool Enforce);
    /// <summary>
    /// State is read and written through Volatile and Interlocked outside the lock, and Gate
    /// serializes verification for a single key.
    /// </summary>
    private sealed class IndexCacheEntry { public IndexCacheState? State; public readonly object Gate = new(); }
    private sealed record IndexCacheState(IndexFingerprint Fingerprint, bool Accepted, long CheckedAt);
    /// <summary>
    /// Payload alone decides whether a verification result still applies, while reuse requires both
    /// parts to match.
    /// </summary>
    private readonly record struct IndexFingerprint(string Payload, string TrustState);
}
