/*
 * Defines the shapes of host hardware metrics. A timestamped sample holds CPU, GPU, memory and
 * disk readings, with optional hardware identity and per-GPU and per-disk detail. A history record
 * wraps samples, and a smaller latest-reading view serves reports. Nullable readings let any value
 * be absent rather than zero.
 */
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using Gizmo.Server.Services.Repositories;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Hosting;

namespace GizmoV3.Plugin.FenmeNo.Services;

public sealed class HostMetricSample
{
    public DateTimeOffset At { get; set; }
    public double? CpuTemperatureC { get; set; }
    public double? CpuLoadPercent { get; set; }
    public double? CpuClockMhz { get; set; }
    public double? CpuPowerW { get; set; }
    public double? GpuTemperatureC { get; set; }
    public double? GpuLoadPercent { get; set; }
    public double? GpuPowerW { get; set; }
    public double? GpuMemoryUsedBytes { get; set; }
    public double? GpuMemoryTotalBytes { get; set; }
    public long? MemoryUsedBytes { get; set; }
    public long? MemoryTotalBytes { get; set; }
    public long? DiskUsedBytes { get; set; }
    public long? DiskTotalBytes { get; set; }
    public long? DiskCTotalBytes { get; set; }
    public long? DiskCUsedBytes { get; set; }
    public HostMetricHardware? Hardware { get; set; }
    public HostMetricGpu[]? Gpus { get; set; }
    public HostMetricDisk[]? Disks { get; set; }
    public string Source { get; set; }
    public string SensorStatus { get; set; }
    public Dictionary<string, string> Sources { get; set; }
}
public sealed class HostMetricHardware
{
    public string? CpuName { get; set; }
    public string? OsName { get; set; }
    public string? MachineName { get; set; }
    public string? BoardName { get; set; }
    public bool? IsVirtualMachine { get; set; }
    /// <summary>
    /// The module list is read and written through a custom converter. When it is null the property
    /// is left out of the JSON entirely instead of being written as null.
    /// </summary>
    [JsonConverter(typeof(HostMetricMemoryModulesConverter))]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public HostMetricMemoryModule[]? MemoryModules { get; set; }
}
public sealed class HostMetricGpu
{
    public string? Id { get; set; }
    public string? Name { get; set; }
    public double? TemperatureC { get; set; }
    public double? LoadPercent { get; set; }
    /// <summary>
    /// Per-GPU memory is held as whole bytes, while the sample-level GPU memory figures are
    /// doubles.
    /// </summary>
    public long? MemoryUsedBytes { get; set; }
    public long? MemoryTotalBytes { get; set; }
    public double? FanRpm { get; set; }
    public double? PowerW { get; set; }
    public double? ClockMhz { get; set; }
    public double? MemoryClockMhz { get; set; }
    public double? HotspotTemperatureC { get; set; }
    public double? FanPercent { get; set; }
    public Dictionary<string, string> Sources { get; set; }
}
public sealed class HostMetricDisk
{
    public string? Id { get; set; }
    public string? Name { get; set; }
    public long? TotalBytes { get; set; }
    public long? FreeBytes { get; set; }
    public double? TemperatureC { get; set; }
}
/// <summary>
/// Latest is optional and separate from Points, so a history can hold points without a latest
/// sample. BoundaryPolicy defaults to raw_samples when no value is passed.
/// </summary>
public sealed record HostMetricsHistory(
    HostMetricSample? Latest,
    IReadOnlyList<HostMetricSample> Points,
    int ResolutionSeconds,
    DateTimeOffset? RetainedFrom,
    string BoundaryPolicy = "raw_samples");
public sealed class HostMetricsReportLatest
{
    public DateTimeOffset At { get; set; }
    public double? CpuTemperatureC { get; set; }
    public double? GpuTemperatureC { get; set; }
    public double? CpuLoadPercent { get; set; }
    public double? GpuLoadPercent { get; set; }
    public long? MemoryUsedBytes { get; set; }
    public long? MemoryTotalBytes { get; set; }
    public double? GpuMemoryUsedBytes { get; set; }
    public double? GpuMemoryTotalBytes { get; set; }
    public long? DiskUsedBytes { get; set; }
    public long? DiskTotalBytes { get; set; }
    /// <summary>
    /// Free space is computed on each read, as total minus used, only when both values are present
    /// and used does not exceed total. With 500 GB total and 200 GB used it gives 300 GB. If either
    /// value is missing, or used exceeds total, it gives null rather than a negative number.
    /// </summary>
    public long? DiskFreeBytes { get => DiskTotalBytes is long t && DiskUsedBytes is long u && u <= t ? t - u : null; }
}
