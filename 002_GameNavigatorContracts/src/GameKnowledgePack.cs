/*
 * Defines immutable records for progression and location results; both carry a Basis string and a
 * nullable SavedAt timestamp.
 */
using System;
using System.Collections.Generic;

namespace GameNavigator.Contracts;

public sealed record ProgressionObjectiveMatch(
    string ChapterId,
    ProgressionText ChapterTitle,
    ProgressionObjective Objective,
    ProgressionObjective NextObjective,
    IReadOnlyList<ProgressionBoss> NearbyBosses,
    string Basis,
    DateTimeOffset? SavedAt);

/// <summary>
/// Trust is an unconstrained string, so no set of allowed values is enforced here.
/// </summary>
public sealed record LocationEvidence(
    string Trust,
    string PlaceName,
    IReadOnlyList<string> RawLocationIds,
    DateTimeOffset? SavedAt,
    string Basis);
