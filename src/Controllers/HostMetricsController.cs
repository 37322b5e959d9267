/*
 * Serves read-only HTTP endpoints over host telemetry kept in a local metrics store: one host's
 * history, a report for a whole branch, and the latest snapshots for a branch. Each action first
 * validates its query values. It then reads hosts from the Gizmo database, keeping only hosts that
 * are not deleted and whose group belongs to the requested branch. Next it asks HostMetricsStore
 * for samples and shapes them into anonymous JSON objects. Store failures other than cancellation
 * are logged and answered with 503 storage_unavailable, and collector availability comes from
 * NativeHostMetricsReader.Supported on the injected host computer service.
 */
using GizmoV3.Plugin.FenmeNo.Services;
using Gizmo.DAL.Contexts;
using Gizmo.DAL.Entities;
using Gizmo.Extensibility.Abstractions;
using Gizmo.Server.Services.Repositories;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace GizmoV3.Plugin.FenmeNo.Controllers;

/// <summary>
/// Every action needs Basic authentication and the access-web-api policy.
/// </summary>
[ModuleController]
[ApiController]
[Authorize(AuthenticationSchemes = "Basic", Policy = "access-web-api")]
[Route("/api/fenmeno/hosts/metrics/v1")]
public sealed class HostMetricsController(IGizmoDbContextProviderConcrete provider,
    HostMetricsStore store,
    HostTemperatureSettings temperatures,
    NativeHostMetricsReader reader,
    IHostComputerService computer,
    ILogger<HostMetricsController> logger) : ControllerBase
{
    [HttpGet]
    public async Task<IActionResult> History([FromQuery] int branchId, [FromQuery] int hostId,
        [FromQuery] DateTimeOffset? from, [FromQuery] DateTimeOffset? to, [FromQuery] int maxPoints = 480,
        CancellationToken cancellationToken = default)
    {
        // Missing bounds default to the hour ending at to, or at now. For example, with neither
        // given, end is now and start is now minus 60 minutes.
        var end = to ?? DateTimeOffset.UtcNow;
        var start = from ?? end.AddHours(-1);
        // Rejects ids below 1, maxPoints outside 2..1000, empty or reversed ranges, spans over 31
        // days, and an end more than one minute ahead of now. A from given alone that lies after
        // now fails here through start >= end.
        if (branchId < 1 || hostId < 1 || maxPoints is < 2 or > 1000 || start >= end || end - start > TimeSpan.FromDays(31)
            || end > DateTimeOffset.UtcNow.AddMinutes(1))
            return BadRequest(new { error = "invalid_range", message = "Нужны филиал, хост и диапазон не более 31 дня." });

        using DefaultDbContext db = provider.GetDbNonProxyContext();
        // The inner join through the host group means a host from another branch, a deleted host,
        // or a host with no matching group all give 404 instead of data.
        var host = await db.Hosts.AsNoTracking()
            .Join(db.HostGroups.AsNoTracking(), h => h.HostGroupId, g => g.Id, (h, g) => new { h, g })
            .Where(x => x.h.Id == hostId && !x.h.IsDeleted && x.g.BranchId == branchId)
            .Select(x => new { x.h.Id, Name = x.h.Name, x.h.Number })
            .FirstOrDefaultAsync(cancellationToken);
        if (host is null) return NotFound(new { error = "host_not_found", message = "Хост не найден в этом филиале." });

        // Only the store read and the response building are inside this try, so a failure in the
        // database lookup above is not turned into a 503.
        try
        {
            var payload = await store.ReadAsync(branchId, hostId, start, end, maxPoints, cancellationToken);
            var latest = payload.Latest;
            // The newest sample's hardware fields are copied into a separate hardware object, with
            // GPUs and disks defaulting to empty arrays.
            HistoryHardware? hardware = latest is null ? null : new(latest.Hardware?.CpuName,
                latest.Hardware?.OsName, latest.Hardware?.MachineName, latest.Hardware?.BoardName,
                latest.Gpus ?? [], latest.Disks ?? [], latest.Hardware?.MemoryModules);
            // Memory modules are cleared on the latest sample after being copied, so they appear
            // only under hardware. This changes the object returned by the store.
            if (latest?.Hardware is { } latestHardware) latestHardware.MemoryModules = null;
            var collectorSupported = reader.Supported(computer);
            // collecting is true when there is no sample or the newest one is older than two
            // minutes. Both status and reason check collector support before checking for missing
            // samples.
            return Ok(new
            {
                ok = true, branchId, hostId, hostName = host.Name, hostNumber = host.Number,
                sampleSeconds = 30, resolutionSeconds = payload.ResolutionSeconds,
                storedSeconds = payload.ResolutionSeconds, retentionDays = store.Policy.RetentionDays,
                detailRetentionHours = store.Policy.DetailRetentionHours,
                maxDatabaseBytes = store.Policy.MaximumDatabaseBytes, retainedFrom = payload.RetainedFrom,
                aggregation = "average_load_max_temperature", boundaryPolicy = payload.BoundaryPolicy,
                from = start, to = end,
                collecting = latest is null || DateTimeOffset.UtcNow - latest.At > TimeSpan.FromMinutes(2),
                status = !collectorSupported ? "collector_unavailable" : latest is null ? "awaiting_samples" : "ok",
                reason = !collectorSupported ? "collector_unavailable" : latest is null ? "no_samples" : null,
                latest, temperatures = temperatures.Current,
                points = payload.Points, hardware
            });
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            logger.LogWarning(e, "FenmeNo host telemetry storage is unavailable");
            return StatusCode(503, new { error = "storage_unavailable", message = "Локальная база метрик временно недоступна." });
        }
    }

    [HttpGet("report")]
    public async Task<IActionResult> Report([FromQuery] int branchId, [FromQuery] DateTimeOffset? from,
        [FromQuery] DateTimeOffset? to, CancellationToken cancellationToken = default)
    {
        var now = DateTimeOffset.UtcNow;
        var end = to ?? now;
        // The report defaults to the 24 hours before end.
        var start = from ?? end.AddHours(-24);
        if (branchId < 1 || start >= end || end - start > TimeSpan.FromDays(31) || end > now.AddMinutes(1))
            return BadRequest(new { error = "invalid_range", message = "Нужны филиал и диапазон не более 31 дня." });

        // The linked source cancels either when the caller cancels or after 8 seconds. Both the
        // host query and the store report use it.
        using var capped = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        capped.CancelAfter(TimeSpan.FromSeconds(8));
        try
        {
            using DefaultDbContext db = provider.GetDbNonProxyContext();
            // Takes 2049 rows, one more than the limit, so that a branch with too many hosts can
            // be detected without counting them all.
            var hosts = await db.Set<HostComputer>().AsNoTracking()
                .Where(h => !h.IsDeleted && h.HostGroupId != null && h.HostGroup!.BranchId == branchId)
                .OrderBy(h => h.Id)
                .Take(2049)
                .Select(h => new { h.Id, h.Name, h.Number, GroupId = h.HostGroupId!.Value, GroupName = h.HostGroup!.Name })
                .ToListAsync(capped.Token);
            if (hosts.Count > 2048) return Conflict(new { error = "host_limit_exceeded", message = "Отчёт поддерживает не более 2048 компьютеров филиала." });
            var report = await store.ReportAsync(branchId, hosts.Select(h => h.Id).ToArray(), start, end, capped.Token);
            // ToDictionary throws if the store returns a HostId twice. That exception falls into
            // the storage_unavailable handler below.
            var byId = report.Hosts.ToDictionary(h => h.HostId);
            // Hosts missing from the report get a row with all values null and stale set to true.
            // Both branches must keep the same property names, types and order, so that the
            // conditional produces a single anonymous type. A host with data is stale when StaleAt
            // is null or more than two minutes before now, which is captured at the start of the
            // action.
            var rows = hosts.Select(h => byId.TryGetValue(h.Id, out var value)
                ? new
                {
                    hostId = h.Id, name = h.Name, number = h.Number, groupId = h.GroupId, groupName = h.GroupName,
                    hasData = value.LastAt is not null || value.CurrentLatest is not null, LatestAt = value.LastAt, value.StaleAt,
                    CpuLoadMeanPercent = value.CpuLoadAveragePercent, value.CpuLoadMaxPercent, value.MemoryUsedMaxPercent,
                    diskUsedMaxPercent = value.DiskUsedMaxPercent, value.CpuTemperatureMaxC, value.GpuTemperatureMaxC,
                    latest = value.CurrentLatest, stale = value.StaleAt is null || now - value.StaleAt.Value > TimeSpan.FromMinutes(2)
                }
                : new
                {
                    hostId = h.Id, name = h.Name, number = h.Number, groupId = h.GroupId, groupName = h.GroupName,
                    hasData = false, LatestAt = (DateTimeOffset?)null, StaleAt = (DateTimeOffset?)null,
                    CpuLoadMeanPercent = (double?)null, CpuLoadMaxPercent = (double?)null, MemoryUsedMaxPercent = (double?)null,
                    diskUsedMaxPercent = (double?)null, CpuTemperatureMaxC = (double?)null, GpuTemperatureMaxC = (double?)null,
                    latest = (HostMetricsReportLatest?)null, stale = true
                }).ToArray();
            // status is null only when the collector is supported and at least one host has data.
            // In the summary, DefaultIfEmpty together with Max over nullable doubles gives null
            // when there are no rows or no temperatures.
            return Ok(new
            {
                ok = true, branchId, from = start, to = end, sampleSeconds = 30, resolutionSeconds = report.ResolutionSeconds,
                retentionDays = store.Policy.RetentionDays, aggregation = "weighted_load_max_temperature",
                boundaryPolicy = report.BoundaryPolicy,
                status = !reader.Supported(computer) ? "collector_unavailable" : rows.All(r => !r.hasData) ? "no_samples" : null,
                summary = new
                {
                    totalHosts = rows.Length, measuredHosts = rows.Count(r => r.hasData), awaitingSamples = rows.Count(r => !r.hasData),
                    staleHosts = rows.Count(r => r.stale),
                    maxCpuTemperatureC = rows.Select(r => r.CpuTemperatureMaxC).DefaultIfEmpty().Max(),
                    maxGpuTemperatureC = rows.Select(r => r.GpuTemperatureMaxC).DefaultIfEmpty().Max()
                },
                rows
            });
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            // Reached when the 8-second cap fired but the caller did not cancel. A cancellation by
            // the caller propagates instead.
            return StatusCode(503, new { error = "report_timeout", message = "Отчёт метрик не успел сформироваться. Попробуйте меньший период." });
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            logger.LogWarning(e, "FenmeNo host telemetry report is unavailable");
            return StatusCode(503, new { error = "storage_unavailable", message = "Локальная база метрик временно недоступна." });
        }
    }

    [HttpGet("latest")]
    public async Task<IActionResult> Latest([FromQuery] int branchId, [FromQuery] bool compact = false,
        CancellationToken cancellationToken = default)
    {
        // Unlike History and Report, this action takes no time range.
        if (branchId < 1) return BadRequest(new { error = "invalid_branch", message = "Требуется branchId." });
        using DefaultDbContext db = provider.GetDbNonProxyContext();
        // Unlike Report, this silently keeps at most 2048 hosts, and because the query has no
        // ordering it does not fix which hosts are kept.
        var hosts = await db.Hosts.AsNoTracking()
            .Join(db.HostGroups.AsNoTracking(), h => h.HostGroupId, g => g.Id, (h, g) => new { h, g })
            .Where(x => !x.h.IsDeleted && x.g.BranchId == branchId)
            .Select(x => new { x.h.Id, Name = x.h.Name, x.h.Number })
            .Take(2048).ToListAsync(cancellationToken);
        try
        {
            // The host lookup above sits outside the try, so a database failure there is not
            // turned into a 503.
            var latest = await store.LatestAsync(branchId, hosts.Select(h => h.Id).ToArray(), cancellationToken);
            // rows is a deferred Select and is enumerated only when the result is serialized. That
            // means stale is evaluated against the time of serialization. Compact mode keeps the
            // sample time, temperatures, disk totals and at most 64 disks, and a host without a
            // sample gets null. Otherwise the full stored sample is returned, or null.
            var rows = hosts.Select(h => new
            {
                hostId = h.Id,
                name = h.Name,
                number = h.Number,
                latest = compact
                    ? (latest.TryGetValue(h.Id, out var sample)
                        ? new
                        {
                            at = sample.At, cpuTemperatureC = sample.CpuTemperatureC,
                            gpuTemperatureC = sample.GpuTemperatureC, diskUsedBytes = sample.DiskUsedBytes,
                            diskTotalBytes = sample.DiskTotalBytes,
                            disks = (sample.Disks ?? []).Take(64).Select(d => new
                            {
                                id = d.Id, name = d.Name, totalBytes = d.TotalBytes, freeBytes = d.FreeBytes
                            })
                        }
                        : null)
                    : (object?)latest.GetValueOrDefault(h.Id),
                stale = !latest.TryGetValue(h.Id, out var current) || DateTimeOffset.UtcNow - current.At > TimeSpan.FromMinutes(2)
            });
            return Ok(new { ok = true, branchId, sampleSeconds = 30, temperatures = temperatures.Current, hosts = rows });
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            logger.LogWarning(e, "FenmeNo host telemetry latest snapshots are unavailable");
            return StatusCode(503, new { error = "storage_unavailable", message = "Локальная база метрик временно недоступна." });
        }
    }

    /// <summary>
    /// MemoryModules is left out of the JSON when it is null.
    /// </summary>
    private sealed record HistoryHardware(string? CpuName, string? OsName, string? MachineName, string? BoardName,
        HostMetricGpu[] Gpus, HostMetricDisk[] Disks, [property: System.Text.Json.Serialization.JsonIgnore(
            Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)] HostMetricMemoryModule[]? MemoryModules);
}
