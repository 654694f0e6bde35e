/*
 * Immutable record reporting index availability, version, file and pack SHA-256 values, languages,
 * and optional verification.
 */
namespace GameNavigator.Contracts;

public sealed record PlayJournalIndexStatus(
    bool Available,
    string Version,
    string FileSha256,
    string PackSha256,
    IReadOnlyList<string> Languages,
    PackTrustDiagnostic? Verification = null);
