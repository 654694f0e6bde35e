using System.Collections.Concurrent;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using GameNavigator.Contracts;

namespace GameNavigator.Tests;

public class ContractsTests : IDisposable
{
    /// <summary>
    /// A fixed clock keeps the expiry and skew checks deterministic.
    /// </summary>
    static readonly DateTimeOffset Now = new(2026, 6, 1, 12, 0, 0, TimeSpan.Zero);
    /// <summary>
    /// Lowercase 64-digit hex; an uppercase hash is not accepted.
    /// </summary>
    static readonly string Hash = new('a', 64);
    /// <summary>
    /// Each test instance gets its own temp folder, deleted recursively in Dispose.
    /// </summary>
    readonly string root = Directory.CreateTempSubdirectory("contracts-").FullName;

    public void Dispose() => Directory.Delete(root, true);

    static JsonElement Value(string json) => JsonDocument.Parse(json).RootElement;

    // Release-list trust

    [Fact]
    public void SignedReleaseListIsAcceptedAndRemembersItsSequence()
    {
        // P-256 with DER signatures, the format Evaluate verifies.
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var pem = key.ExportSubjectPublicKeyInfoPem();
        var manifest = Encoding.UTF8.GetBytes("{\"version\":\"1.2.0\",\"sequence\":7,\"artifacts\":[{\"fileName\":\"play-win-x64.zip\",\"sha256\":\"" + Hash + "\"}]}");
        byte[] Sign(ECDsa signer) => signer.SignData(manifest, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence);
        Assert.Equal(new ReleaseManifestDecision(ReleaseManifestStatus.Accepted, "accepted", "1.2.0", 7, true),
            ReleaseManifestTrust.Evaluate(manifest, Sign(key), "", 0, publicKeyPem: pem));

        // Unsigned is only a warning without a channel; on the stable channel a signature is
        // required.
        Assert.Equal(ReleaseManifestStatus.UnsignedWarning, ReleaseManifestTrust.Evaluate(manifest, [], "", 0).Status);
        Assert.Equal("signature-required", ReleaseManifestTrust.Evaluate(manifest, [], "", 0, channel: "stable").Reason);
        using var other = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        Assert.Equal("bad-signature", ReleaseManifestTrust.Evaluate(manifest, Sign(other), "", 0, publicKeyPem: pem).Reason);
        // 1.10.0 is newer than 1.2.0 because parts compare as numbers, not text.
        Assert.Equal("rollback-version", ReleaseManifestTrust.Evaluate(manifest, Sign(key), "1.10.0", 0, publicKeyPem: pem).Reason);
        // 1.2.0-beta.3 is older than 1.2.0, so the version passes, but seen sequence 8 is above 7.
        Assert.Equal("rollback-sequence", ReleaseManifestTrust.Evaluate(manifest, Sign(key), "1.2.0-beta.3", 8, publicKeyPem: pem).Reason);

        Assert.True(ReleaseManifestTrust.TryArtifactSha256(manifest, "play-win-x64.zip", out var sha256));
        Assert.Equal(Hash, sha256);
        Assert.False(ReleaseManifestTrust.TryArtifactSha256(manifest, "other.zip", out _));
        Assert.False(ReleaseManifestTrust.TryArtifactSha256(Encoding.UTF8.GetBytes("{\"artifacts\":[{\"fileName\":\"a\",\"sha256\":\"" + Hash.ToUpperInvariant() + "\"}]}"), "a", out _));
    }

    [Fact]
    public void ReleaseSequenceFileAndSentences()
    {
        // The folder does not exist yet; a missing file reads as 0.
        var path = Path.Combine(root, "play", ReleaseManifestTrust.SequenceFileName);
        Assert.Equal(0, ReleaseManifestTrust.ReadSequence(path));
        ReleaseManifestTrust.RememberSequence(path, 42);
        Assert.Equal(42, ReleaseManifestTrust.ReadSequence(path));
        // A negative stored sequence reads as 0.
        File.WriteAllText(path, "-3");
        Assert.Equal(0, ReleaseManifestTrust.ReadSequence(path));
        Assert.Contains("älter", ReleaseManifestTrust.Sentence("rollback-sequence", "de-DE"));
        Assert.Contains("簽名", ReleaseManifestTrust.Sentence("signature-required", "zh-Hant"));
    }

    // Journey diagnostics

    static JourneyDiagnostic Install(string outcome = "failed") =>
        JourneyDiagnostic.Create("play", "install", JourneyDiagnostic.NewId(), "download", outcome, "network");

    [Fact]
    public void JourneyDiagnosticRules()
    {
        // Validity depends on the time passed in.
        Assert.True(Install().Valid(DateTimeOffset.UtcNow));
        Assert.False((Install() with { Stage = "run" }).Valid(DateTimeOffset.UtcNow));
        // A record 31 days old is too old.
        Assert.False((Install() with { At = DateTimeOffset.UtcNow.AddDays(-31) }).Valid(DateTimeOffset.UtcNow));
        var pairing = Install("recovered") with { Area = "pairing", Stage = "claim" };
        // This pairing record is valid only when it does not come from a client.
        Assert.False(pairing.Valid(DateTimeOffset.UtcNow));
        Assert.True(pairing.Valid(DateTimeOffset.UtcNow, fromClient: false));

        var json = Json.Serialize(Install());
        Assert.True(JourneyDiagnostic.TryRead(Value(json), out var read));
        Assert.Equal("download", read.Stage);
        // An unknown property makes the record unreadable.
        Assert.False(JourneyDiagnostic.TryRead(Value(json.Replace("{", "{\"extra\":1,")), out _));
        Assert.False(JourneyDiagnostic.TryRead(Value(Json.Serialize(pairing)), out _));

        // Each exception type maps to its code; FileNotFoundException counts as storage and
        // FormatException as unexpected.
        Assert.Equal("timeout", JourneyDiagnostic.ErrorCode(new TaskCanceledException()));
        Assert.Equal("network", JourneyDiagnostic.ErrorCode(new HttpRequestException()));
        Assert.Equal("integrity", JourneyDiagnostic.ErrorCode(new InvalidDataException()));
        Assert.Equal("storage", JourneyDiagnostic.ErrorCode(new FileNotFoundException()));
        Assert.Equal("unexpected", JourneyDiagnostic.ErrorCode(new FormatException()));
    }

    /// <summary>
    /// The server queues each posted body and answers with the given status.
    /// </summary>
    LoopbackServer Journey(ConcurrentQueue<string> posted, HttpStatusCode status) => new(async context =>
    {
        posted.Enqueue(await new StreamReader(context.Request.InputStream).ReadToEndAsync());
        context.Response.StatusCode = (int)status;
    });

    string[] Queued() => Directory.GetFiles(Path.Combine(root, "journey-outbox"), "*.json");

    [Fact]
    public async Task OutboxPostsQueuedRecordsAndCountsFailures()
    {
        var posted = new ConcurrentQueue<string>();
        using (var failing = Journey(posted, HttpStatusCode.InternalServerError))
        {
            var outbox = new JourneyOutbox(root, failing.Address.ToString());
            Assert.True(outbox.Enqueue(Install()));
            await outbox.FlushAsync();
            // A failed post stays queued with its attempt count.
            Assert.Contains("\"attempts\":1", File.ReadAllText(Assert.Single(Queued())));
            // Attempts 2 to 4 keep the record and the fifth drops it, so 5 posts in all.
            for (var attempt = 2; attempt <= 4; attempt++) await outbox.FlushAsync();
            Assert.Single(Queued());
            await outbox.FlushAsync();
            Assert.Empty(Queued());
            Assert.Equal(5, posted.Count);
        }
        using var accepting = Journey(posted, HttpStatusCode.Accepted);
        var accepted = new JourneyOutbox(root, accepting.Address.ToString());
        using var handler = new SocketsHttpHandler();
        foreach (var record in new[] { Install(), Install() })
        {
            Assert.True(accepted.Enqueue(record));
            await accepted.FlushAsync(default, handler);
            Assert.Empty(Queued());
            Assert.Contains(record.EventId, posted.Last());
        }
    }

    [Fact]
    public async Task OutboxYieldsToAnotherProcessFlushLock()
    {
        var posted = new ConcurrentQueue<string>();
        using var server = Journey(posted, HttpStatusCode.OK);
        var outbox = new JourneyOutbox(root, server.Address.ToString());
        Assert.True(outbox.Enqueue(Install()));
        var gate = Path.Combine(root, "journey-outbox", ".flush.lock");
        // While another handle holds the lock file, flushing posts nothing and leaves the lock in
        // place.
        using (new FileStream(gate, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            await outbox.FlushAsync();
        Assert.Empty(posted);
        Assert.True(File.Exists(gate));
        // A lock file that exists but is not held still blocks the flush, and its content is not
        // taken as a queued record.
        File.WriteAllText(gate, JsonSerializer.Serialize(new { Event = JourneyDiagnostic.Create("navigator", "runtime", JourneyDiagnostic.NewId(), "run", "observed", "none"), Attempts = 0 }));
        await outbox.FlushAsync();
        Assert.Empty(posted);
        Assert.Single(Queued());
        // Once the lock is gone, a flush posts and leaves no lock file behind.
        File.Delete(gate);
        await outbox.FlushAsync();
        Assert.Single(posted);
        Assert.False(File.Exists(gate));
    }

    [Fact]
    public async Task RuntimeReportsAKilledRunOnce()
    {
        var runs = Path.Combine(root, "journey-runs");
        Directory.CreateDirectory(runs);
        var operation = JourneyDiagnostic.NewId();
        // Pid int.MaxValue matches no live process, so the run counts as killed.
        File.WriteAllText(Path.Combine(runs, operation + ".json"), Json.Serialize(new { Pid = int.MaxValue, Operation = operation, At = DateTimeOffset.UtcNow }));
        // Nothing listens on this port, so posting fails and the report stays queued.
        var closed = $"http://127.0.0.1:{LoopbackServer.FreePort()}/";
        string[] Reported() => Queued().Select(File.ReadAllText).Where(text => text.Contains(operation)).ToArray();
        JourneyRuntime.Begin(root, closed, "play")!.Dispose();
        var report = Assert.Single(Reported());
        Assert.Contains("\"outcome\":\"unknown\"", report);
        Assert.Contains("\"code\":\"incomplete\"", report);
        // A second Begin does not report the same run again.
        JourneyRuntime.Begin(root, closed, "play")!.Dispose();
        Assert.Single(Reported());
        // The runtime flushes in the background; let it finish before the folder goes.
        await Task.Delay(300);
    }

    // Question licences

    static QuestionLicenseClaims Claims(TimeSpan lifetime) => new(QuestionLicense.Schema, "acc_" + new string('0', 32), "install-1",
        Hash, "steam:292030", "25773555", "where-next", "witcher3", "1.0.0", "full", Hash, Hash, Now, Now + lifetime);

    [Fact]
    public void QuestionLicenseSignsAndVerifies()
    {
        // The token is valid one minute in and invalid at exactly Now plus Lifetime.
        var token = QuestionLicense.Sign(Claims(QuestionLicense.Lifetime), "secret");
        Assert.True(QuestionLicense.TryVerify(token, "secret", Now.AddMinutes(1), out var claims));
        Assert.Equal(Claims(QuestionLicense.Lifetime), claims);
        // Changing the first character breaks verification.
        Assert.False(QuestionLicense.TryVerify("f" + token[1..], "secret", Now, out _));
        Assert.False(QuestionLicense.TryVerify(token, "other", Now, out _));
        Assert.False(QuestionLicense.TryVerify(token, "secret", Now + QuestionLicense.Lifetime, out _));
        // Claims spanning 31 minutes are refused even with a valid signature.
        Assert.False(QuestionLicense.TryVerify(QuestionLicense.Sign(Claims(TimeSpan.FromMinutes(31)), "secret"), "secret", Now, out _));
        // Sign throws on an account id that is not "acc_" plus 32 characters.
        Assert.Throws<ArgumentException>(() => QuestionLicense.Sign(Claims(QuestionLicense.Lifetime) with { AccountId = "acc_1" }, "secret"));

        Assert.True(QuestionLicense.TryReadUnverified(token, out var unverified));
        Assert.Equal("where-next", unverified!.Purpose);
        // An extra dot segment makes the token unreadable.
        Assert.False(QuestionLicense.TryReadUnverified(token + ".x", out _));
        Assert.True(QuestionLicense.SameQuestion(claims!, "acc_" + new string('0', 32), "install-1", Hash, "steam:292030", "25773555", "where-next", "witcher3", "1.0.0"));
        // Claims differing only in version are not the same question.
        Assert.False(QuestionLicense.SameQuestion(claims!, "acc_" + new string('0', 32), "install-1", Hash, "steam:292030", "25773555", "where-next", "witcher3", "1.0.1"));
    }

    // Entity references and state facts

    static CurrentGameStateFact Fact(string key, string value, string? entity = null, string freshness = "live", int secondsAgo = 0) =>
        new(key, Value(value), entity, "adapter", Now.AddSeconds(-secondsAgo), 0.9, freshness);

    [Fact]
    public void EntityReferencesGoRoundRobinWithTheFocusFirst()
    {
        var facts = new[]
        {
            Fact("inventory.item-ids", "[\"item:c\",\"item:a\",\"item:b\",\"path/x\"]"),
            Fact("jobs.current", "1", "job:x"),
            Fact("characters.skills", "1", "skill:fire"),
            Fact("characters.hero", "1", "character:1:hero"),
        };
        // The focus comes first, then families in turn; a limit of 4 against 5 candidates sets
        // Truncated, and the default limit does not.
        var selection = EntityReferenceSelection.FromFacts(facts, 4, "item:b");
        Assert.Equal(["item:b", "skill:fire", "item:a", "job:x"], selection.EntityIds);
        Assert.Equal(5, selection.CandidateCount);
        Assert.True(selection.Truncated);
        Assert.False(EntityReferenceSelection.FromFacts(facts).Truncated);
        // A limit of 0 and a focus that is not an entity id both throw.
        Assert.Throws<ArgumentOutOfRangeException>(() => EntityReferenceSelection.FromFacts(facts, 0));
        Assert.Throws<InvalidOperationException>(() => EntityReferenceSelection.FromFacts(facts, focusEntityId: "bad focus"));
    }

    [Fact]
    public void FactFusionPrefersAuthorityWithinTheCohortAndWithholdsTies()
    {
        // Location: live beats checkpoint at the same time. Quest: the newer checkpoint beats live
        // 60 seconds older. Level: two live values tie and are withheld.
        var result = GameStateFactFusion.Fuse(
        [
            Fact("location", "\"checkpoint\"", freshness: "checkpoint"),
            Fact("location", "\"live\""),
            Fact("quest", "\"old-live\"", secondsAgo: 60),
            Fact("quest", "\"new-checkpoint\"", freshness: "checkpoint"),
            Fact("level", "1"),
            Fact("level", "2"),
        ]);
        Assert.Equal(["\"live\"", "\"new-checkpoint\""], result.Facts.Select(fact => fact.Value.GetRawText()));
        Assert.Contains(result.Warnings, warning => warning.Contains("level") && warning.Contains("withheld"));
        Assert.Equal(3, result.Warnings.Count);
        // Authority trims and ignores case; an unknown freshness is 0.
        Assert.Equal(400, FactFreshness.Authority(" LIVE "));
        Assert.Equal(0, FactFreshness.Authority("rumour"));
    }

    // Snapshots

    static SnapshotResult Snapshot(IReadOnlyList<SnapshotArtifactRecord>? artifacts = null, IReadOnlyList<SnapshotAdapterObservation>? adapters = null) =>
        new("snap-1", new SnapshotState(new ForegroundApplication("witcher3", "The Witcher 3", 1), new DetectedGame("steam:292030", "The Witcher 3", "25773555", "steam", "292030"),
            Now, [], adapters), new SnapshotCapture("ok", "native", "frame.png", 2, 2, ""), true, "play", artifacts);

    static SnapshotArtifactRecord Artifact(byte[] content, string name = "frame.png", string? path = null) =>
        new(name, "image/png", content.Length, Convert.ToHexStringLower(SHA256.HashData(content)), path ?? "/v1/snapshots/snap-1/artifacts/" + name, "short");

    [Fact]
    public void SnapshotBundlesRoundTripAndFailClosed()
    {
        byte[] content = [1, 2, 3, 4, 5];
        var bundle = new SnapshotBundle("request-1", Snapshot([Artifact(content)]), [new SnapshotBundleArtifact("snap-1", "frame.png", content)]);
        // The bundle is bound to its request id, and decoding under another id fails.
        var bytes = SnapshotBundleWire.Encode(bundle, "request-1");
        Assert.Equal(content, Assert.Single(SnapshotBundleWire.Decode(bytes, "request-1").Artifacts).Content);
        Assert.Throws<InvalidDataException>(() => SnapshotBundleWire.Decode(bytes, "request-2"));
        // Flipping the last byte or dropping it both fail decoding.
        bytes[^1] ^= 1;
        Assert.Throws<InvalidDataException>(() => SnapshotBundleWire.Decode(bytes, "request-1"));
        Assert.Throws<InvalidDataException>(() => SnapshotBundleWire.Decode(bytes[..^1], "request-1"));

        // A device name like CON is refused, and an artifact path must stay under its own
        // snapshot.
        Assert.Throws<InvalidDataException>(() => SnapshotArtifactPolicy.Validate("snap-1", [Artifact(content, "CON.png")]));
        var outside = Assert.Throws<InvalidDataException>(() => SnapshotArtifactPolicy.Validate("snap-1", [Artifact(content, path: "/v1/snapshots/snap-2/artifacts/frame.png")]));
        Assert.Contains("scope", outside.Message);
    }

    static SnapshotAdapterObservation Adapter(string id, string build = "25773555", string save = "save-1") =>
        new(id, "1", "ok", Now, null, [], Capabilities: [new GameCapabilityStatus(id, "quests", true, "ok", "")],
            SemanticState: new SnapshotSemanticState("profile", save, "fingerprint", build, [], []));

    [Fact]
    public void SnapshotEvidenceRejectsConflictingAdapters()
    {
        // Both adapters sharing an id are dropped and a warning recorded; b stays.
        var duplicate = SnapshotEvidencePolicy.Validate(Snapshot(adapters: [Adapter("a"), Adapter("a"), Adapter("b")]));
        Assert.Equal("b", Assert.Single(duplicate.State.Adapters!).AdapterId);
        Assert.Contains(duplicate.State.Warnings, warning => warning.StartsWith("duplicate-adapter-identity"));

        // A build mismatch rejects that adapter and clears its semantic state.
        var mismatch = SnapshotEvidencePolicy.Validate(Snapshot(adapters: [Adapter("a", build: "1"), Adapter("b")]));
        Assert.Equal(["rejected", "ok"], mismatch.State.Adapters!.Select(adapter => adapter.Status));
        Assert.Equal("semantic-build-mismatch", mismatch.State.Adapters![0].Capabilities![0].Reason);
        Assert.Null(mismatch.State.Adapters![0].SemanticState);

        // Two different save ids reject both adapters; the live-session one stays ok.
        var saves = SnapshotEvidencePolicy.Validate(Snapshot(adapters: [Adapter("a"), Adapter("b", save: "save-2"), Adapter("c", save: "live-session:1")]));
        Assert.Equal(["rejected", "rejected", "ok"], saves.State.Adapters!.Select(adapter => adapter.Status));
        Assert.Contains("conflicting-profile-or-save-evidence", saves.State.Adapters![0].Warnings);
    }

    // Question purposes and the idle update gate

    [Fact]
    public void QuestionPurposesExpandAndDerive()
    {
        // Expansion removes duplicates and adds related purposes for this game; an unknown game is
        // left unchanged.
        Assert.Equal(["exploration", "remaining-here", "where-next"], NavigatorQuestionPurpose.Expand("steam:292030", ["exploration", "exploration"]));
        Assert.Equal(["boss-approach", "readiness"], NavigatorQuestionPurpose.Expand("steam:292030", ["readiness"]));
        Assert.Equal(["exploration"], NavigatorQuestionPurpose.Expand("steam:1", ["exploration"]));

        var source = new GameNavigationPackDecisionPolicy("steam:292030", "25773555", "exploration", ["quests"], [], ["quest"], [], [],
            new Dictionary<string, string>(), new Dictionary<string, string>());
        var derived = NavigatorQuestionPurpose.Derive(source, NavigatorQuestionPurpose.WhereNext);
        Assert.Equal("where-next", derived.Purpose);
        // Where-next replaces the required state and entity types; boss-approach returns the same
        // instance.
        Assert.Equal(["quests", "location", "observed-objective"], derived.RequiredState);
        Assert.Empty(derived.RequiredEntityTypes);
        Assert.Same(source, NavigatorQuestionPurpose.Derive(source, NavigatorQuestionPurpose.BossApproach));
    }

    [Fact]
    public void IdleUpdateGateDecides()
    {
        // A live session from 10 minutes ago defers; at 31 minutes, or with no live session, the
        // update proceeds.
        IdleUpdateDecision Decide(bool game, bool alive, int? minutesAgo) =>
            IdleUpdateGate.Decide(new(game, "explorer", alive, minutesAgo is { } m ? Now.AddMinutes(-m) : null, Now));
        // A supported game in the foreground always blocks.
        Assert.Equal(new(false, "supported-game"), Decide(true, false, null));
        Assert.Equal(new(false, "active-answer-session"), Decide(false, true, 10));
        Assert.Equal(new(true, "deferral-elapsed"), Decide(false, true, 31));
        Assert.Equal(new(true, "deferral-elapsed"), Decide(false, false, 10));
        Assert.Equal(new(true, "idle"), Decide(false, false, null));
    }

    // Local read transport

    sealed class Handler(string name, ConcurrentQueue<string> calls, Func<string[]> policy) : HttpMessageHandler
    {
        /// <summary>
        /// Each call records which handler served it and echoes the current policy as header
        /// values.
        /// </summary>
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            calls.Enqueue(name);
            var response = new HttpResponseMessage(HttpStatusCode.OK) { RequestMessage = request };
            foreach (var value in policy()) response.Headers.TryAddWithoutValidation(LocalReadHttpTransport.PolicyHeader, value);
            return Task.FromResult(response);
        }
    }

    [Fact]
    public async Task LocalReadTransportFollowsThePolicyHeader()
    {
        var calls = new ConcurrentQueue<string>();
        string[] policy = [];
        // The first handler serves the current family and the second IPv6.
        using var transport = new LocalReadHttpTransport(new Handler("current", calls, () => policy), new Handler("ipv6", calls, () => policy));
        using var client = new HttpClient(transport);
        async Task Get(params string[] next) { policy = next; (await client.GetAsync("http://127.0.0.1/read")).Dispose(); }
        // Each response's header sets the family for the next request; "ipv6-first" holds while
        // present, "current" alone switches back, and no header keeps the last choice.
        await Get("ipv6-first");
        Assert.True(transport.PreferIpv6);
        await Get("current", "ipv6-first");
        Assert.True(transport.PreferIpv6);
        await Get("current");
        await Get();
        Assert.Equal(["current", "ipv6", "ipv6", "current"], calls);
        // IPv6 addresses sort first.
        Assert.Equal([IPAddress.IPv6Loopback, IPAddress.Loopback], LocalReadHttpTransport.OrderAddresses([IPAddress.Loopback, IPAddress.IPv6Loopback]));
    }

    // Player-facing copy

    [Fact]
    public void PlayerFacingCopy()
    {
        // A public network gets its own guidance; an allowed rule on a private network means
        // ready, and an unknown rule means wait.
        Assert.Equal(FirewallCopy.PublicNetwork("en"), FirewallCopy.PairingGuidance(new PlayFirewallState("yes", "public"), "en"));
        Assert.Equal(FirewallCopy.PairingReady("ja"), FirewallCopy.PairingGuidance(new PlayFirewallState("yes", "private"), "ja"));
        Assert.Equal(FirewallCopy.PairingWait("de"), FirewallCopy.PairingGuidance(new PlayFirewallState(Network: "private"), "de"));

        const string hint = "quest-hint: Follow the road\nen: Follow the road\nfr: Suivez la route\nfallback: en";
        // A region falls back to its language, a missing language uses the fallback line, no
        // fallback gives "", and a code line is returned as is.
        Assert.Equal("Suivez la route", WitcherHintNotice.Sentence(hint, "fr-CA"));
        Assert.Equal("Follow the road", WitcherHintNotice.Sentence(hint, "ja-JP"));
        Assert.Equal("", WitcherHintNotice.Sentence("fr: Suivez la route", "ja-JP"));
        Assert.Equal("plain text", WitcherHintNotice.Sentence("code: plain text", "de"));

        // A null culture gives simplified Chinese, zh-HK traditional, and any other culture
        // English.
        Assert.Equal(Witcher3SteamReleaseNotice.Simplified, Witcher3SteamReleaseNotice.Sentence(null));
        Assert.Equal(Witcher3SteamReleaseNotice.Traditional, Witcher3SteamReleaseNotice.Sentence("zh-HK"));
        Assert.Equal(Witcher3SteamReleaseNotice.English, Witcher3SteamReleaseNotice.Sentence("es-ES"));

        // Six minutes of skew is too much; four ahead is a plain data error, while six behind
        // blames the computer clock.
        Assert.True(PermitClockDiagnostics.IsSkewed(Now.AddMinutes(6), Now));
        Assert.IsType<InvalidDataException>(PermitClockDiagnostics.Rejection(Now.AddMinutes(4), Now));
        Assert.IsType<ComputerClockException>(PermitClockDiagnostics.Rejection(Now.AddMinutes(-6), Now));
        // A handoff 90 seconds old counts as fresh and ahead, 3 minutes old does not, and one
        // dated in the future does not.
        Assert.True(PermitClockDiagnostics.FreshHandoffIsAhead(Now.AddSeconds(-1), Now.AddSeconds(-90), Now));
        Assert.False(PermitClockDiagnostics.FreshHandoffIsAhead(Now.AddSeconds(-1), Now.AddMinutes(-3), Now));
        Assert.False(PermitClockDiagnostics.FreshHandoffIsAhead(Now.AddSeconds(1), Now, Now));
        Assert.StartsWith("遊戲", PermitClockDiagnostics.Message("zh-TW"));
    }

    // Small rules and the wire format

    [Fact]
    public void SmallRules()
    {
        using var response = new HttpResponseMessage();
        // Only a single non-negative value is read; a negative, repeated or missing header gives
        // null.
        response.Headers.Add(SnapshotTimingHeaders.Prefix + "Total", "250");
        response.Headers.Add(SnapshotTimingHeaders.Prefix + "Signed", "-5");
        response.Headers.Add(SnapshotTimingHeaders.Prefix + "Twice", ["1", "2"]);
        Assert.Equal(250, SnapshotTimingHeaders.Read(response, "Total"));
        Assert.Null(SnapshotTimingHeaders.Read(response, "Signed"));
        Assert.Null(SnapshotTimingHeaders.Read(response, "Twice"));
        Assert.Null(SnapshotTimingHeaders.Read(response, "Missing"));

        Assert.True(StaticTargetNames.Valid(new("boss:1", "Imlerith", ["Imlerith the General"])));
        // An alias equal to the name ignoring case is refused.
        Assert.False(StaticTargetNames.Valid(new("boss:1", "Imlerith", ["IMLERITH"])));
        Assert.False(StaticTargetNames.Valid(new("npc:1", "Imlerith", EntityType: "npc")));

        // Families are matched ignoring case, unknown keys become "other", empty ones are dropped,
        // and the result is sorted.
        Assert.Equal(["location", "other", "quests"], ImprovementStateFieldFamilies.Reduce(["Quests.main", "location:x", "unknown.k", "QUESTS.side", ""]));

        // The end is exclusive and taken in Beijing time (UTC+8), so the last included day is the
        // one before EndsAt's date.
        var campaign = new PublicBetaCampaignRecord(true, Now, new DateTimeOffset(2026, 6, 10, 0, 0, 0, TimeSpan.FromHours(8)));
        Assert.True(campaign.IsActiveAt(Now));
        Assert.False(campaign.IsActiveAt(campaign.EndsAt));
        Assert.Equal("2026-06-09", campaign.LastIncludedBeijingDay());

        // Seen within 45 seconds inclusive is online; a seen time in the future is not.
        Assert.True(new PlayFirewallState(SeenAt: Now.AddSeconds(-45)).Online(Now));
        Assert.False(new PlayFirewallState(SeenAt: Now.AddSeconds(-46)).Online(Now));
        Assert.False(new PlayFirewallState(SeenAt: Now.AddSeconds(1)).Online(Now));
        Assert.True(new AccountInfo("acc", "a@example.com", Now, Roles: ["admin"]).IsAdmin);
    }

    [Fact]
    public void JsonWritesCamelCaseEnumsAndLeavesOutNulls()
    {
        // Enums are written as camelCase strings, null members are left out, and the record
        // round-trips.
        Assert.Equal("\"unsignedWarning\"", Json.Serialize(PackTrustDiagnostic.UnsignedWarning));
        var account = new AccountInfo("acc", "a@example.com", Now);
        var json = Json.Serialize(account);
        Assert.DoesNotContain("displayName", json);
        Assert.Contains("\"accountId\":\"acc\"", json);
        Assert.Equal(account, Json.Deserialize<AccountInfo>(json));
    }
}
