/*
 * Defines the plain data shapes for the game progress store: a summary of metric statistics, a
 * storage policy of retention windows and per-host-game caps with defaults, an import outcome, and
 * the latest snapshot received for a host. The latest snapshot's extra properties return
 * constants, so every instance reports itself as diagnostic-only, not bound to a user or session,
 * and client-reported.
 */
using System.Buffers;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using Microsoft.AspNetCore.Http;

namespace GizmoV3.Plugin.FenmeNo.Services.GameProgressLab;

public sealed record GameProgressMetricAggregate(
    long KnownCount,
    long UnknownCount,
    double? Minimum,
    double? Maximum,
    double? Average,
    double? Last
);

public sealed class GameProgressStoragePolicy
{
    public int SampleSeconds { get; init; } = 10;
    public int DetailRetentionHours { get; init; } = 24;
    public int EventRetentionDays { get; init; } = 7;
    public int SummaryRetentionDays { get; init; } = 90;
    /// <summary>
    /// The 256L literal keeps the product in long arithmetic, which gives 268,435,456 bytes.
    /// </summary>
    public long MaximumDatabaseBytes { get; init; } = 256L * 1024L * 1024L;
    public int MaximumSamplesPerHostGame { get; init; } = 10_000;
    public int MaximumEventsPerHostGame { get; init; } = 20_000;
    public int MaximumEpisodesPerHostGame { get; init; } = 2_000;
    public int MaximumStreamsPerHostGame { get; init; } = 1_024;
    public int MaximumMatchesPerHostGame { get; init; } = 2_000;

    // Rolling minute/hour trend rollups retained past the per-sample retention.
    public int MinuteRetentionDays { get; init; } = 7;
    public int HourRetentionDays { get; init; } = 90;
    public int MaximumMinuteRollupsPerHostGame { get; init; } = 10_240;
    public int MaximumHourRollupsPerHostGame { get; init; } = 2_200;
}

public sealed record GameProgressImportResult(
    string Status,
    bool Accepted,
    bool Duplicate,
    bool Gap,
    int StoredRecords,
    long LastSequence
);

public sealed record GameProgressLatest(
    DateTimeOffset ReceivedAt,
    DateTimeOffset ObservedAt,
    string? StreamId,
    string? SegmentId,
    long Sequence,
    GameProgressSnapshot Snapshot,
    bool HasGap
)
{
    /// <summary>
    /// These expression-bodied properties have no backing fields, so record equality and the
    /// generated constructor ignore them.
    /// </summary>
    public bool DiagnosticOnly => true;
    public bool EligibleForProduction => false;
    public int? UserId => null;
    public long? GizmoSessionId => null;
    public string BindingStatus => "host_only";
    public string SourceTrust => "client_reported";
}
