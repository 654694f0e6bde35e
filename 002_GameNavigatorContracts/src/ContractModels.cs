/*
 * Packs a snapshot bundle into a framed byte envelope and unpacks it again. The frame is a 4-byte
 * little-endian metadata length, then a JSON header holding the request id and snapshot, then each
 * artifact's raw bytes with no separators. Decode uses the manifest's image records, in manifest
 * order, to slice the content by declared size. Both directions run SnapshotBundlePolicy.Validate,
 * and any mismatch throws InvalidDataException.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Collections.Immutable;

namespace GameNavigator.Contracts;

public sealed record SnapshotBundle(string RequestId, SnapshotResult Snapshot, IReadOnlyList<SnapshotBundleArtifact> Artifacts);
public sealed record SnapshotBundleArtifact(string SnapshotId, string FileName, byte[] Content);
/// <summary>Shared, fail-closed framed-envelope rules for artifact byte transparency.</summary>
public static class SnapshotBundleWire
{
    public const string MediaType = "application/vnd.game-navigator.snapshot-bundle.v1";
    public const int MaximumMetadataBytes = 4 * 1024 * 1024;
    public const int MaximumBytes = 4 + MaximumMetadataBytes + (32 * 1024 * 1024) + 4;
    /// <summary>
    /// Defines the JSON shape of the metadata section. Artifact bytes never pass through JSON.
    /// </summary>
    private sealed record Header(string RequestId, SnapshotResult Snapshot);

    public static byte[] Encode(SnapshotBundle bundle, string requestId)
    {
        SnapshotBundlePolicy.Validate(bundle, requestId);
        var metadata = System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(new Header(bundle.RequestId, bundle.Snapshot), Json.Options);
        if (metadata.Length > MaximumMetadataBytes) throw new InvalidDataException();
        // The checked sum throws OverflowException instead of wrapping when artifact lengths
        // overflow int.
        var contentBytes = checked(bundle.Artifacts.Sum(artifact => artifact.Content.Length));
        // With 100 metadata bytes and artifacts of 10 and 20 bytes, the buffer is 134 bytes and
        // the artifacts start at offsets 104 and 114.
        var bytes = new byte[checked(4 + metadata.Length + contentBytes)];
        System.Buffers.Binary.BinaryPrimitives.WriteInt32LittleEndian(bytes, metadata.Length);
        metadata.CopyTo(bytes, 4);
        var offset = 4 + metadata.Length;
        foreach (var artifact in bundle.Artifacts)
        {
            artifact.Content.CopyTo(bytes, offset);
            offset += artifact.Content.Length;
        }
        return bytes;
    }

    public static SnapshotBundle Decode(ReadOnlySpan<byte> bytes, string requestId)
    {
        if (bytes.Length < 4 || bytes.Length > MaximumBytes) throw new InvalidDataException();
        var length = System.Buffers.Binary.BinaryPrimitives.ReadInt32LittleEndian(bytes);
        // The declared length must be positive, within the metadata cap, and fit inside the bytes
        // after the prefix.
        if (length <= 0 || length > MaximumMetadataBytes || length > bytes.Length - 4) throw new InvalidDataException();
        var header = System.Text.Json.JsonSerializer.Deserialize<Header>(bytes.Slice(4, length), Json.Options) ?? throw new InvalidDataException();
        if (header.RequestId != requestId || header.Snapshot is null) throw new InvalidDataException();
        SnapshotArtifactPolicy.Validate(header.Snapshot.SnapshotId, header.Snapshot.Artifacts);
        var artifacts = new List<SnapshotBundleArtifact>();
        var offset = 4 + length;
        long total = 0;
        // Only image/ records have bytes in the frame, which matches the filter the policy uses
        // when pairing artifacts.
        foreach (var record in header.Snapshot.Artifacts?.Where(a => a.MediaType.StartsWith("image/", StringComparison.OrdinalIgnoreCase)) ?? [])
        {
            total += record.SizeBytes;
            // The running total is a long, so the content cap and remaining-length checks run
            // before the int cast.
            if (total > SnapshotBundlePolicy.MaximumContentBytes || record.SizeBytes > bytes.Length - offset) throw new InvalidDataException();
            var size = checked((int)record.SizeBytes);
            artifacts.Add(new(header.Snapshot.SnapshotId, record.FileName, bytes.Slice(offset, size).ToArray()));
            offset += size;
        }
        // Trailing bytes after the last declared artifact make the frame invalid.
        if (offset != bytes.Length) throw new InvalidDataException();
        var decoded = new SnapshotBundle(header.RequestId, header.Snapshot, artifacts);
        // Hashes, names and counts are only checked here, after the slices are built.
        SnapshotBundlePolicy.Validate(decoded, requestId);
        return decoded;
    }
}
