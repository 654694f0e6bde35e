/*
 * Two enums with the same three outcomes: accepted, unsigned warning, rejected.
 */
namespace GameNavigator.Contracts;

public enum ReleaseManifestStatus
{
    Accepted,
    UnsignedWarning,
    Rejected
}

public enum PackTrustDiagnostic
{
    Accepted,
    UnsignedWarning,
    Rejected
}
