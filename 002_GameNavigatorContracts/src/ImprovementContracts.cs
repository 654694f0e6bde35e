/*
 * Defines immutable value-equality records that pair a consent request with its reported status,
 * and an improvement signal with its receipt.
 */
namespace GameNavigator.Contracts;

public sealed record ContributionConsentRequest(bool Granted, string PolicyVersion);

/// <summary>
/// UpdatedAt may be null, and ShouldPrompt defaults to false when omitted.
/// </summary>
public sealed record ContributionConsentStatus(
    bool Granted,
    string PolicyVersion,
    DateTimeOffset? UpdatedAt,
    string Scope,
    string Message,
    bool ShouldPrompt = false);

public sealed record ImprovementSignalRequest(
    string InstallId,
    string GameId,
    string BuildId,
    string Purpose,
    string SignalType,
    IReadOnlyList<string> MissingCodes,
    IReadOnlyList<string> StateKeys,
    IReadOnlyList<string> CapabilityCodes);

public sealed record ImprovementSignalReceipt(bool Accepted, DateTimeOffset AcceptedAt);
