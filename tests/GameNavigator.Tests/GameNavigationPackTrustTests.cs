/*
 * Tests for pack verification, which checks a pack folder against a signed statement and the test
 * public key, and keeps a per-pack trust record under dataRoot. Pack builds each fixture under the
 * temp root. It writes index.json, a JSON statement holding that file's SHA-256 and length, an
 * ECDSA P-256 signature over the statement bytes, and an envelope carrying both in Base64. Calls
 * within one test share the same dataRoot, so in the rollback test the order of calls decides each
 * expected result.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using GameNavigator.Contracts;

namespace GameNavigator.Tests;

public class GameNavigationPackTrustTests : IDisposable
{
    const string PackId = "steam-292030";
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own key, temp root and
    /// trust record.
    /// </summary>
    readonly ECDsa key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
    readonly string root = Directory.CreateTempSubdirectory("pack-trust-").FullName;
    /// <summary>
    /// Not created here, yet the rollback test writes into packs/trust under it after packs are
    /// accepted, so verification creates that folder.
    /// </summary>
    readonly string dataRoot;
    readonly string pem;

    public GameNavigationPackTrustTests()
    {
        dataRoot = Path.Combine(root, "data");
        // Passed as publicKeyPem, so only signatures made with this instance's key verify.
        pem = key.ExportSubjectPublicKeyInfoPem();
    }

    public void Dispose()
    {
        key.Dispose();
        // Clears the ambient context that some tests set before ReadVerifiedFile or
        // LoadVerifiedIndex, so it cannot carry into the next test.
        GameNavigationPackTrust.IndexTestContext.Value = null;
        Directory.Delete(root, true);
    }

    /// <summary>Writes a pack folder holding index.json, signed with the test key or another.</summary>
    string Pack(string name, long sequence = 1, string packId = PackId, ECDsa? signer = null, string index = "{\"quests\":[1]}")
    {
        var directory = Path.Combine(root, name);
        Directory.CreateDirectory(directory);
        var bytes = Encoding.UTF8.GetBytes(index);
        File.WriteAllBytes(Path.Combine(directory, "index.json"), bytes);
        // The statement ties the pack id, game, version, sequence and build "25773555" to
        // index.json's lowercase hex hash and byte count; changing the file afterwards, or passing
        // another packId, breaks the match.
        var statement = JsonSerializer.SerializeToUtf8Bytes(new PackStatement(GameNavigationPackTrust.Purpose, 1, packId, "witcher3",
            "1.0.0", "stable", sequence, ["25773555"], [new PackSignedFile("index.json", Convert.ToHexStringLower(SHA256.HashData(bytes)), bytes.Length)]));
        // Signs the exact serialized bytes; signer lets a test sign with an unrelated key.
        var signature = (signer ?? key).SignData(statement, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence);
        // The envelope carries the statement bytes themselves, so the verifier checks the
        // signature over what was signed and not over a re-serialization.
        File.WriteAllText(Path.Combine(directory, GameNavigationPackTrust.SignatureFile),
            Json.Serialize(new PackSignatureEnvelope(Convert.ToBase64String(statement), Convert.ToBase64String(signature))));
        return directory;
    }

    PackTrustDiagnostic Verify(string directory, bool? enforce = null) =>
        GameNavigationPackTrust.VerifyDirectory(directory, dataRoot, PackId, "witcher3", "1.0.0", "25773555", enforce, pem);

    [Fact]
    public void SignedPackIsAcceptedAndItsFilesCanBeRead()
    {
        var directory = Pack("signed");
        PackTrustDiagnostic? reported = null;
        // Game, version and build are omitted here; the diagnostic callback must report the same
        // result that is returned.
        Assert.Equal(PackTrustDiagnostic.Accepted, GameNavigationPackTrust.VerifyDirectory(directory, dataRoot, PackId, publicKeyPem: pem, diagnostic: d => reported = d));
        Assert.Equal(PackTrustDiagnostic.Accepted, reported);
        GameNavigationPackTrust.IndexTestContext.Value = new(null, dataRoot, pem, true);
        var bytes = GameNavigationPackTrust.ReadVerifiedFile(directory, dataRoot, PackId, "witcher3", "1.0.0", "25773555", "index.json", 1024);
        Assert.Equal("{\"quests\":[1]}", Encoding.UTF8.GetString(bytes));
        // The file is 14 bytes: a 1024-byte limit reads it, while a 4-byte limit throws.
        Assert.Throws<InvalidDataException>(() => GameNavigationPackTrust.ReadVerifiedFile(directory, dataRoot, PackId, "witcher3", "1.0.0", "25773555", "index.json", 4));
    }

    [Fact]
    public void ChangedExtraForeignOrBadlySignedPacksAreRejected()
    {
        var changed = Pack("changed");
        // Rewritten after signing, so the hash and content no longer match the statement.
        File.WriteAllText(Path.Combine(changed, "index.json"), "{\"quests\":[2]}");
        var extra = Pack("extra");
        // A file the statement does not list is enough to reject the pack.
        File.WriteAllText(Path.Combine(extra, "notes.txt"), "unsigned");
        using var other = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        Assert.Equal(PackTrustDiagnostic.Rejected, Verify(changed));
        Assert.Equal(PackTrustDiagnostic.Rejected, Verify(extra));
        Assert.Equal(PackTrustDiagnostic.Rejected, Verify(Pack("foreign", packId: "steam-1")));
        Assert.Equal(PackTrustDiagnostic.Rejected, Verify(Pack("bad-signature", signer: other)));
        // The pack was signed for build "25773555", so expecting build "1" rejects it.
        Assert.Equal(PackTrustDiagnostic.Rejected, GameNavigationPackTrust.VerifyDirectory(Pack("other-build"), dataRoot, PackId, build: "1", publicKeyPem: pem));
    }

    [Fact]
    public void UnsignedPackWarnsUnlessSignaturesAreEnforced()
    {
        var directory = Pack("unsigned");
        File.Delete(Path.Combine(directory, GameNavigationPackTrust.SignatureFile));
        // A missing signature only warns unless enforcement is requested.
        Assert.Equal(PackTrustDiagnostic.UnsignedWarning, Verify(directory, false));
        Assert.Equal(PackTrustDiagnostic.Rejected, Verify(directory, true));
    }

    [Fact]
    public void RollbackGuardRefusesOlderSequencesAndReportsDamage()
    {
        // Accepting sequence 5 records it; 4 is then refused, as is a different pack reusing 5,
        // while 6 is accepted.
        Assert.Equal(PackTrustDiagnostic.Accepted, Verify(Pack("newer", sequence: 5)));
        Assert.Equal(PackTrustDiagnostic.Rejected, Verify(Pack("older", sequence: 4)));
        Assert.Equal(PackTrustDiagnostic.Rejected, Verify(Pack("same-sequence-other-files", sequence: 5, index: "{}")));
        Assert.Equal(PackTrustDiagnostic.Accepted, Verify(Pack("newest", sequence: 6)));
        // A non-JSON trust record makes verification throw an IOException rather than return
        // Rejected, and FailureSentence maps that error to the trust-state sentence.
        File.WriteAllText(Path.Combine(dataRoot, "packs", "trust", PackId + ".json"), "damaged");
        var error = Assert.ThrowsAny<IOException>(() => Verify(Pack("after-damage", sequence: 7)));
        Assert.Equal(GameNavigationPackTrust.TrustStateSentence("en"), GameNavigationPackTrust.FailureSentence(error, "en"));
    }

    [Fact]
    public void LoadVerifiedIndexLoadsOnlyAcceptedPacks()
    {
        var accepted = Path.Combine(Pack("index-accepted"), "index.json");
        var rejected = Path.Combine(Pack("index-rejected"), "index.json");
        // One appended space changes both the hash and the length.
        File.AppendAllText(rejected, " ");
        GameNavigationPackTrust.IndexTestContext.Value = new(null, dataRoot, pem, false);
        // An accepted pack is read with the given reader; a rejected one yields the fallback's
        // value.
        Assert.Equal("{\"quests\":[1]}", GameNavigationPackTrust.LoadVerifiedIndex(accepted, File.ReadAllText, () => "unavailable"));
        Assert.Equal("unavailable", GameNavigationPackTrust.LoadVerifiedIndex(rejected, File.ReadAllText, () => "unavailable"));
    }
}
