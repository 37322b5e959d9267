/*
 * Records describing one observed episode of a game progress stream, keyed by stream and segment,
 * plus a page of episodes with a cursor for the next page.
 */
namespace GizmoV3.Plugin.FenmeNo.Services.GameProgressLab;

public sealed record GameProgressEpisode(
    string StreamId,
    string SegmentId,
    DateTimeOffset FirstReceivedAt,
    DateTimeOffset LastReceivedAt,
    long Records,
    long GapCount,
    bool HasBaseline,
    GameProgressSnapshot Latest,
    IReadOnlyDictionary<string, double> ObservedDeltas)
{
    /// <summary>
    /// Joins the ids with a colon, so stream "a" and segment "b" give "a:b".
    /// </summary>
    public string EpisodeId => StreamId + ":" + SegmentId;
    /// <summary>
    /// These members are fixed constants, the same for every episode whatever its data.
    /// </summary>
    public bool DiagnosticOnly => true;
    public bool EligibleForProduction => false;
    public bool CompleteMatchVerified => false;
    public int? UserId => null;
    public long? GizmoSessionId => null;
    public string BindingStatus => "host_only";
    public string Completeness => "partial_observation";
}

public sealed record GameProgressEpisodes(
    IReadOnlyList<GameProgressEpisode> Episodes,
    string NextCursor);
