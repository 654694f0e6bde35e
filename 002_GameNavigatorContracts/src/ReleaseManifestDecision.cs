/*
 * Carries a manifest check's outcome; Reject builds a Rejected result that never sets
 * RememberSequence.
 */
namespace GameNavigator.Contracts;

public readonly record struct ReleaseManifestDecision(
    ReleaseManifestStatus Status,
    string Reason,
    string Version,
    long Sequence,
    bool RememberSequence)
{
    /// <summary>
    /// Version and sequence default to empty and zero for rejections raised before either is
    /// parsed.
    /// </summary>
    public static ReleaseManifestDecision Reject(
        string reason,
        string version = "",
        long sequence = 0)
    {
        return new ReleaseManifestDecision(
            ReleaseManifestStatus.Rejected,
            reason,
            version,
            sequence,
            false);
    }
}
