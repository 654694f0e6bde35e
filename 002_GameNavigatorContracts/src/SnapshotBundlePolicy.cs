/*
 * Checks that a bundle's artifacts pair one-for-one, in order, with the image records in its
 * snapshot manifest. Each pair must agree on snapshot id, file name, byte length and SHA-256.
 * Cumulative content is capped at 32 MiB. Any failure throws InvalidDataException.
 */
using System.Security.Cryptography;

namespace GameNavigator.Contracts;

public static class SnapshotBundlePolicy
{
    public const int MaximumContentBytes = 32 * 1024 * 1024;
    public const int MaximumResponseBytes = 48933548;
    public static void Validate(SnapshotBundle bundle, string requestId)
    {
        if (bundle.RequestId != requestId || bundle.Snapshot is null || bundle.Artifacts is null) throw new InvalidDataException();
        SnapshotArtifactPolicy.Validate(bundle.Snapshot.SnapshotId, bundle.Snapshot.Artifacts);
        var images = bundle.Snapshot.Artifacts?.Where(a => a.MediaType.StartsWith("image/", StringComparison.OrdinalIgnoreCase)).ToArray() ?? [];
        // A missing or extra artifact fails here, before any pairwise comparison.
        if (images.Length != bundle.Artifacts.Count) throw new InvalidDataException();
        long total = 0;
        for (var i = 0; i < images.Length; i++)
        {
            var actual = bundle.Artifacts[i]; var expected = images[i];
            // Short-circuiting means the running total grows only after the earlier checks pass.
            // The hash is compared as hex, ignoring case.
            if (actual?.Content is null || actual.SnapshotId != bundle.Snapshot.SnapshotId || actual.FileName != expected.FileName || actual.Content.Length != expected.SizeBytes || (total += actual.Content.Length) > MaximumContentBytes || !string.Equals(Convert.ToHexStringLower(SHA256.HashData(actual.Content)), expected.Sha256, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException();
        }
    }
}
