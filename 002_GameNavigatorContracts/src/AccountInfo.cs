/*
 * Immutable account record holding identity, sign-in providers, login and deletion times, status
 * and roles; optional members default to null and Status to "active".
 */
namespace GameNavigator.Contracts;

public sealed record AccountInfo(
    string AccountId,
    string Email,
    DateTimeOffset CreatedAt,
    string? DisplayName = null,
    IReadOnlyList<string>? Providers = null,
    DateTimeOffset? LastLoginAt = null,
    string Status = "active",
    DateTimeOffset? DeletionDueAt = null,
    IReadOnlyList<string>? Roles = null)
{
    /// <summary>True when the account has the admin role.</summary>
    public bool IsAdmin => Roles?.Contains("admin", StringComparer.Ordinal) == true;
}
