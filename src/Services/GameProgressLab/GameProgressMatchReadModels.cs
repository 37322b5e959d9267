/*
 * Defines immutable records for a match read-model response: a page of matches within a From–To
 * window with an optional NextCursor, a summary of result counts with per-key stat aggregates, and
 * lists of facet strings.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace GizmoV3.Plugin.FenmeNo.Services.GameProgressLab;

public sealed record GameProgressMatchSummary(
    int TotalObserved,
    int Finished,
    int Wins,
    int Losses,
    int Draws,
    int UnknownResults,
    int Partial,
    IReadOnlyDictionary<string, GameProgressMatchStatAggregate> Stats);

public sealed record GameProgressMatchFacets(
    IReadOnlyList<string> Modes,
    IReadOnlyList<string> Maps,
    IReadOnlyList<string> Heroes,
    IReadOnlyList<string> Results,
    IReadOnlyList<string> Completeness,
    IReadOnlyList<string> Streams,
    IReadOnlyList<string> Lifecycles);

public sealed record GameProgressMatches(
    IReadOnlyList<GameProgressMatch> Matches,
    GameProgressMatchSummary Summary,
    GameProgressMatchFacets Facets,
    string? NextCursor,
    DateTimeOffset From,
    DateTimeOffset To)
{
    /// <summary>
    /// These four properties are computed constants, so every instance reports the same values
    /// whatever was passed to the constructor, and with-expressions cannot change them.
    /// </summary>
    public bool DiagnosticOnly => true;
    public bool EligibleForProduction => false;
    public string TimeSource => "server_received_utc";
    public string CountingPolicy => "terminal_observations_not_verified_official_matches";
}
