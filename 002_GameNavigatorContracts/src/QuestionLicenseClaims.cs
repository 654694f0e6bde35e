/*
 * Defines an immutable record of license claims tying account, install, certificate hash, game
 * build and pack to a validity window.
 */
using System;
using System.Security.Cryptography;
using System.Text.Json;
using GameNavigator.Contracts;

namespace GameNavigator.Contracts;

/// <summary>
/// Records compare by value, so claim sets with identical fields are equal.
/// </summary>
public sealed record QuestionLicenseClaims(
    string Schema,
    string AccountId,
    string InstallId,
    string CertificateSha256,
    string GameId,
    string BuildId,
    string Purpose,
    string PackId,
    string PackVersion,
    string AccessMode,
    string DecisionHash,
    string KnowledgeHash,
    DateTimeOffset IssuedAt,
    DateTimeOffset ExpiresAt);
