/*
 * Defines the records used to describe observed game matches: a filter with optional value lists
 * and a stream id, a match record, and a per-stat aggregate. The match record's status fields are
 * plain strings that default to placeholders such as "unknown", "partial" and "unverified". Its
 * trailing properties return fixed values, so every match reports itself as diagnostic-only and
 * client-reported.
 */
using System;
using System.Collections.Generic;

namespace GizmoV3.Plugin.FenmeNo.Services.GameProgressLab;

public sealed record GameProgressMatchFilter
{
    public string[]? Modes { get; init; }

    public string[]? Maps { get; init; }

    public string[]? Heroes { get; init; }

    public string[]? Results { get; init; }

    public string[]? Completeness { get; init; }

    public string[]? Lifecycles { get; init; }

    public string? StreamId { get; init; }
}

public sealed record GameProgressMatch
{
    public string MatchObservationId { get; init; } = "";

    public string ParticipantEpoch { get; init; } = "";

    public string StreamId { get; init; } = "";

    public string? SourceMatchId { get; init; }

    public DateTimeOffset FirstReceivedAt { get; init; }

    public DateTimeOffset LastReceivedAt { get; init; }

    public long LastSequence { get; init; }

    public string Lifecycle { get; init; } = "unknown";

    public string Result { get; init; } = "unknown";

    public string ResultSource { get; init; } = "unknown";

    public string IdentityStatus { get; init; } = "unverified";

    public bool StartObserved { get; init; }

    public string Completeness { get; init; } = "partial";

    public bool HasGap { get; init; }

    public string Context { get; init; } = "unknown";

    public string GameMode { get; init; } = "unknown";

    public string Map { get; init; } = "unknown";

    public string? Hero { get; init; }

    /// <summary>
    /// Values are nullable, so a stat key can be present with no number, which is distinct from the
    /// key being absent.
    /// </summary>
    public Dictionary<string, double?> Stats { get; init; } = [];

    public Dictionary<string, long> KnownCounts { get; init; } = [];

    public Dictionary<string, string> FieldReasons { get; init; } = [];

    public bool Stale { get; init; }

    /// <summary>
    /// These expression-bodied properties ignore initializers and with-expressions, so no instance
    /// can become production-eligible or bound to a user or session.
    /// </summary>
    public bool DiagnosticOnly => true;

    public bool EligibleForProduction => false;

    public bool CompleteMatchVerified => false;

    public int? UserId => null;

    public long? GizmoSessionId => null;

    public string BindingStatus => "host_only";

    public string SourceTrust => "client_reported";
}

/// <summary>
/// Known and unknown match counts are kept separately; Total and Maximum are nullable.
/// </summary>
public sealed record GameProgressMatchStatAggregate(
    double? Total,
    double? Maximum,
    int KnownMatches,
    int UnknownMatches);
