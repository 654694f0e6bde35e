/*
 * Declares immutable positional records that carry the results of beginning and waiting on a
 * login, and an account's identities, sessions and portal link. Being records, their equality
 * compares values rather than references.
 */
using System;
using System.Collections.Generic;

namespace GameNavigator.Contracts;

public sealed record LoginBeginResponse(
    string LoginId,
    string LoginUrl,
    DateTimeOffset ExpiresAt,
    string Prompt
);

/// <summary>
/// Message and Session default to null, so a response can be built from Status alone.
/// </summary>
public sealed record LoginWaitResponse(
    string Status,
    string? Message = null,
    SessionInfo? Session = null
);

public sealed record AccountIdentityRecord(
    string IdentityId,
    string Provider,
    string Email,
    bool EmailVerified,
    DateTimeOffset CreatedAt,
    DateTimeOffset? LastUsedAt
);

public sealed record AccountSessionRecord(
    string SessionId,
    string IssuedVia,
    string? Scope,
    string? ClientLabel,
    DateTimeOffset CreatedAt,
    DateTimeOffset LastSeenAt,
    DateTimeOffset ExpiresAt,
    bool Current
);

/// <summary>
/// IReadOnlyList blocks changes through this record but not through the list object passed in.
/// </summary>
public sealed record AccountOverview(
    AccountInfo Account,
    IReadOnlyList<AccountIdentityRecord> Identities,
    IReadOnlyList<AccountSessionRecord> Sessions
);

public sealed record AccountPortalLinkResponse(
    string Url,
    DateTimeOffset ExpiresAt
);
