/*
 * Holds the data for one import: a scope pairs a branch with a host, and a batch carries one game
 * stream's sequence range with its records, each holding a snapshot and optional flags.
 */
namespace GizmoV3.Plugin.FenmeNo.Services.GameProgressLab;

/// <summary>
/// Value equality lets the collector drop duplicate scopes with Distinct.
/// </summary>
public sealed record GameProgressScope(int BranchId, int HostId);

public sealed record GameProgressBatch
{
    public int Version { get; init; }
    /// <summary>
    /// The collector compares this ordinally with the configured file's game and rejects a
    /// mismatched batch.
    /// </summary>
    public string Game { get; init; } = "";
    public string StreamId { get; init; } = "";
    public long GeneratedAtUnixMs { get; init; }
    public long OldestSequence { get; init; }
    public long LastSequence { get; init; }
    /// <summary>
    /// A count of records; GameProgressRules only checks its range.
    /// </summary>
    public long DroppedRecords { get; init; }
    public List<GameProgressRecord> Records { get; init; } = [];
}

public sealed record GameProgressRecord
{
    public long Sequence { get; init; }
    public string SegmentId { get; init; } = "";
    public long ObservedAtUnixMs { get; init; }
    public string Kind { get; init; } = "";
    public string? EventType { get; init; }
    public string? Metric { get; init; }
    public double? Delta { get; init; }
    public GameProgressSnapshot Snapshot { get; init; } = new();
    /// <summary>
    /// Marks a record whose snapshot is only partly filled.
    /// </summary>
    public bool SparseSnapshot { get; init; }
    public bool? DiagnosticOnly { get; init; }
    public bool? EligibleForProduction { get; init; }
}
