/*
 * Validates snapshot artifact metadata and throws InvalidDataException at the first problem. The
 * snapshot id must be 1 to 128 ASCII letters, digits, hyphens or underscores, and at most eight
 * artifacts are allowed. Each artifact needs a restricted, unique file name, a media type, a size
 * and digest within limits, and a download path equal to the snapshot's own artifact path. A null
 * artifact list passes once the id is valid.
 */
namespace GameNavigator.Contracts;

public static class SnapshotArtifactPolicy
{
    public const long MaximumArtifactBytes = 32L * 1024 * 1024;
    public const int MaximumArtifacts = 8;

    public static void Validate(
        string snapshotId,
        IReadOnlyList<SnapshotArtifactRecord>? artifacts)
    {
        if (string.IsNullOrEmpty(snapshotId) || snapshotId.Length > 128 ||
            snapshotId.Any(c => !char.IsAsciiLetterOrDigit(c) && c is not '-' and not '_'))
        {
            throw new InvalidDataException("Invalid snapshot identity.");
        }
        if (artifacts is null)
            return;
        if (artifacts.Count > MaximumArtifacts)
            throw new InvalidDataException("Too many snapshot artifacts.");

        // File names must be unique ignoring case, so map.png and MAP.PNG together are rejected.
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (SnapshotArtifactRecord artifact in artifacts)
        {
            // A name may not end with a dot or use a Windows device name such as NUL.txt.
            if (artifact is null || string.IsNullOrEmpty(artifact.FileName) ||
                artifact.FileName.Length > 128 || artifact.FileName.EndsWith('.') ||
                IsWindowsDeviceName(artifact.FileName) ||
                artifact.FileName.Any(c => !char.IsAsciiLetterOrDigit(c) && c is not '-' and not '_' and not '.') ||
                string.IsNullOrWhiteSpace(artifact.MediaType) ||
                artifact.MediaType.Length > 128 ||
                artifact.MediaType.Any(char.IsControl) ||
                !names.Add(artifact.FileName))
            {
                throw new InvalidDataException("Invalid snapshot artifact metadata.");
            }
            // The size must be from 1 byte to 32 MiB, and the digest 64 hex digits in either case.
            if (artifact.SizeBytes <= 0 ||
                artifact.SizeBytes > MaximumArtifactBytes ||
                artifact.Sha256?.Length != 64 ||
                artifact.Sha256.Any(c => !char.IsAsciiHexDigit(c)))
            {
                throw new InvalidDataException("Invalid snapshot artifact metadata.");
            }
            // The path is rebuilt from escaped parts and compared exactly; for snapshot abc and
            // file map.png it must be /v1/snapshots/abc/artifacts/map.png.
            string expectedPath = "/v1/snapshots/" +
                Uri.EscapeDataString(snapshotId) +
                "/artifacts/" +
                Uri.EscapeDataString(artifact.FileName);
            if (!string.Equals(expectedPath, artifact.DownloadPath, StringComparison.Ordinal))
                throw new InvalidDataException("Snapshot artifact is outside its paired-device scope.");
        }
    }

    /// <summary>
    /// Checks only the part before the first dot, so COM1 and lpt9.log match while COM0 and COM10
    /// do not.
    /// </summary>
    private static bool IsWindowsDeviceName(string fileName)
    {
        string stem = fileName.Split('.')[0];
        return stem.Equals("CON", StringComparison.OrdinalIgnoreCase) ||
               stem.Equals("PRN", StringComparison.OrdinalIgnoreCase) ||
               stem.Equals("AUX", StringComparison.OrdinalIgnoreCase) ||
               stem.Equals("NUL", StringComparison.OrdinalIgnoreCase) ||
               (stem.Length == 4 &&
                (stem.StartsWith("COM", StringComparison.OrdinalIgnoreCase) ||
                 stem.StartsWith("LPT", StringComparison.OrdinalIgnoreCase)) &&
                stem[3] is >= '1' and <= '9');
    }
}
