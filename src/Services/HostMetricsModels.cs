/*
 * Immutable records and one init-only settings class carry host metrics data: a report of per-host
 * aggregate rows with its resolution and boundary policy, retention and size limits with defaults,
 * a host-and-profile scope read strictly from JSON, and per-host safety flags gathered under a
 * revision number.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace GizmoV3.Plugin.FenmeNo.Services;

public sealed record HostMetricsReportRow(int HostId, DateTimeOffset? FirstAt, DateTimeOffset? LastAt,
    double? CpuTemperatureMaxC, double? GpuTemperatureMaxC, double? CpuLoadAveragePercent,
    double? GpuLoadAveragePercent, double? MemoryUsedAverageBytes, double? GpuMemoryUsedAverageBytes,
    HostMetricsReportLatest CurrentLatest, double? CpuLoadMaxPercent, double? MemoryUsedMaxPercent,
    double? DiskUsedMaxPercent)
{
    /// <summary>
    /// Staleness is judged from the newest snapshot, which may be older than the range.
    /// </summary>
    public DateTimeOffset? StaleAt => CurrentLatest?.At;
}

public sealed record HostMetricsReport(IReadOnlyList<HostMetricsReportRow> Hosts, int ResolutionSeconds, string BoundaryPolicy);
/// <summary>
/// Properties are init-only, so limits are fixed once an object initializer has run; unset ones
/// keep the defaults below.
/// </summary>
public sealed class HostMetricsPolicy
{
    public int DetailRetentionHours { get; init; } = 48;
    public int RetentionDays { get; init; } = 30;
    /// <summary>
    /// 300 seconds gives five-minute rollup buckets.
    /// </summary>
    public int RollupSeconds { get; init; } = 300;
    /// <summary>
    /// The default cap is 536,870,912 bytes, which is 512 MiB.
    /// </summary>
    public long MaximumDatabaseBytes { get; init; } = 512L * 1024 * 1024;
}

/// <summary>
/// System.Text.Json throws a JsonException when the input carries any property besides HostId and
/// Profile.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record HostMetricsScope(int HostId, string Profile);

public sealed record HostMetricsHostSafety(int HostId, string Profile, bool InFlight,
    bool Quarantined, string Reason, DateTimeOffset? AttemptedAt);

public sealed record HostMetricsSafetyStatus(bool Available, long Revision, int ConfiguredHosts,
    HostMetricsHostSafety[] Hosts);
