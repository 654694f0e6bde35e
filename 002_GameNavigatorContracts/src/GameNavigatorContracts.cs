/*
 * Immutable records carrying data for admin operation status, sign-in sessions, email-code sign-in
 * and login begin/wait requests; optional members default to null when omitted.
 */
namespace GameNavigator.Contracts;

/// <summary>
/// The nullable timestamps and hour counts can stay empty when no backup, restore drill or health
/// check is recorded.
/// </summary>
public sealed record AdminOperationsStatus(
    string Status,
    DateTimeOffset? LatestBackupAt,
    int? BackupAgeHours,
    DateTimeOffset? LastRestoreDrillAt,
    int? RestoreDrillAgeHours,
    DateTimeOffset? LastHealthCheckAt,
    string LastHealthCheckStatus,
    string Message);
public sealed record SessionInfo(
    string SessionToken,
    string AccountId,
    string Email,
    DateTimeOffset ExpiresAt);

public sealed record EmailCodeStartResponse(
    bool Ok,
    string Message,
    string? ChallengeId = null,
    string? DevCode = null);

/// <summary>
/// Session and Bind default to null, so a response can be built from Ok and Message alone.
/// </summary>
public sealed record EmailCodeVerifyResponse(
    bool Ok,
    string Message,
    SessionInfo? Session = null,
    string? Bind = null);

public sealed record LoginBeginRequest(
    string? Purpose = null,
    string? WaitSecretHash = null,
    string? InstallKey = null);

public sealed record LoginWaitRequest(string? Secret = null);
