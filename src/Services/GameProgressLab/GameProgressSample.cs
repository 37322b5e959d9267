/*
 * Records describing time points of game progress metrics for a stream segment, with optional
 * bucket aggregates and gap flags, plus a result holding the points, their resolution and
 * retention start.
 */
namespace GizmoV3.Plugin.FenmeNo.Services.GameProgressLab;

public sealed record GameProgressSample(
    DateTimeOffset At,
    DateTimeOffset ObservedAt,
    string StreamId,
    string SegmentId,
    IReadOnlyDictionary<string, double?> Metrics)
{
    /// <summary>
    /// The constructor does not take these; they keep their defaults unless set with an object
    /// initializer.
    /// </summary>
    public IReadOnlyDictionary<string, GameProgressMetricAggregate> Aggregates { get; init; }
    public IReadOnlyDictionary<string, double> ObservedDeltas { get; init; }
    public int SourceResolutionSeconds { get; init; }
    public DateTimeOffset? BucketStart { get; init; }
    public DateTimeOffset? BucketEnd { get; init; }
    public bool HasGap { get; init; }
    public bool MixedEpisodes { get; init; }
}

public sealed record GameProgressSamples(
    IReadOnlyList<GameProgressSample> Points,
    int ResolutionSeconds,
    DateTimeOffset? RetainedFrom)
{
    /// <summary>
    /// These are constant labels, the same for every result.
    /// </summary>
    public string TimeSource => "server_received_utc";
    public bool DiagnosticOnly => true;
    public bool EligibleForProduction => false;
    public int SkippedEdgeBuckets { get; init; }
}
