/*
 * Exposes operator-only endpoints that read and replace the per-host metrics collection scopes and
 * lift a host's quarantine. Both write endpoints first check the request, then run their changes
 * inside collection.ConfigureWhilePausedAsync. Inside it, scope replacement checks host ids
 * against the database host table, and reset clears the reader's completed cache for the host
 * before resetting the shared safety state. A HostMetricsControlConflictException becomes 409. Any
 * other failure except cancellation becomes 503.
 */
using System.ComponentModel.DataAnnotations;
using System.Text.Json.Serialization;
using Gizmo.DAL.Contexts;
using Gizmo.Extensibility.Abstractions;
using GizmoV3.Plugin.FenmeNo.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

namespace GizmoV3.Plugin.FenmeNo.Controllers;

[ModuleController]
[ApiController]
[Route("/api/fenmeno/hosts/metrics/v1/collection")]
[Authorize(AuthenticationSchemes = "Basic", Roles = "operator", Policy = "access-web-api")]
public sealed class HostMetricsSafetyController(
    HostMetricsSafetyState safety,
    NativeHostMetricsReader reader,
    IGizmoDbContextProviderConcrete provider,
    HostMetricsCollectionControl collection) : ControllerBase
{
    [HttpGet("scopes")]
    public IActionResult Get() => Ok(safety.State);

    [HttpPut("scopes")]
    [RequestSizeLimit(256 * 1_024)]
    public async Task<IActionResult> Put([FromBody] HostMetricsScopesRequest request, CancellationToken token)
    {
        var hosts = request.Hosts;
        // Shape checks run before any database access or collection control call. Duplicate ids
        // fail the Distinct count, so ids [5, 5] give 1 distinct against a length of 2 and return
        // 400.
        if (hosts is null || hosts.Length > HostMetricsSafetyState.MaximumHosts
            || hosts.Any(h => h.HostId < 1 || !HostMetricsSafetyState.IsProfile(h.Profile))
            || hosts.Select(h => h.HostId).Distinct().Count() != hosts.Length)
        {
            return BadRequest(new { error = "invalid_host_scopes", message = "Выберите до 2048 разных компьютеров и профиль basic, cpu, gpu или cpu-gpu для каждого." });
        }

        try
        {
            return await collection.ConfigureWhilePausedAsync<IActionResult>(async cancellation =>
            {
                await using var db = provider.GetDbNonProxyContext();
                var hostIds = await db.Hosts.AsNoTracking().Select(h => h.Id)
                    .ToListAsync(cancellation);
                var operational = reader.OperationalHostIds();
                var valid = new HashSet<int>(hostIds);
                // Hosts already in the state with no profile stay acceptable when they are missing
                // from the host table but the reader still reports them as operational.
                var legacy = safety.State.Hosts.Where(h => h.Profile is null && !valid.Contains(h.HostId) && operational.Contains(h.HostId)).Select(h => h.HostId).ToHashSet();
                var incoming = hosts.Select(h => h.HostId).ToHashSet();
                // Id 0 must be the only id when present. Ids other than 0 and int.MaxValue must
                // exist in the host table or in the legacy set.
                if (incoming.Contains(0) && incoming.Any(id => id != 0) || incoming.Any(id => id != 0 && id != int.MaxValue && !valid.Contains(id) && !legacy.Contains(id)))
                    return BadRequest(new { error = "unknown_host_id", message = "Неизвестный компьютер: выберите компьютер полного реестра или глобальные настройки." });

                await safety.SetScopesAsync(hosts, cancellation);
                return Ok(safety.State);
            }, token);
        }
        catch (HostMetricsControlConflictException exception)
        {
            return Conflict(new { error = exception.Error, message = "Приостановите сбор метрик и дождитесь завершения текущих попыток." });
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            return StatusCode(503, new { error = "settings_unavailable", message = "Не удалось сохранить настройки выбранных компьютеров." });
        }
    }

    [HttpPost("hosts/{hostId:int}/reset")]
    public async Task<IActionResult> Reset(int hostId, [FromBody] HostMetricsResetRequest request, CancellationToken token)
    {
        // ConfirmStopped is nullable, so both a missing value and false are rejected.
        if (hostId < 1 || request.ConfirmStopped is not true)
            return BadRequest(new { error = "stop_confirmation_required", message = "Сначала убедитесь, что предыдущий сборщик на этом ПК завершён, и явно подтвердите это." });
        var host = safety.State.Hosts.SingleOrDefault(h => h.HostId == hostId);
        if (host is null)
            return NotFound(new { error = "host_not_found", message = "Компьютер не найден в настройках сбора." });
        // A reset is allowed only for a quarantined host with no attempt in flight and no pending
        // launch in the reader.
        if (host.InFlight || !host.Quarantined || reader.HasPendingLaunch(hostId))
            return Conflict(new { error = "sample_still_in_flight", message = "Исходная попытка ещё не завершена либо компьютер не находится в карантине." });

        try
        {
            return await collection.ConfigureWhilePausedAsync<IActionResult>(async cancellation =>
            {
                reader.ForgetCompletedCache(hostId);
                await safety.ResetAsync(hostId, cancellation);
                return Ok(safety.State);
            }, token);
        }
        catch (HostMetricsControlConflictException exception)
        {
            return Conflict(new { error = exception.Error, message = "Приостановите сбор метрик и дождитесь завершения текущих попыток." });
        }
        catch (InvalidOperationException)
        {
            return Conflict(new { error = "sample_still_in_flight", message = "Сборщик ещё выполняется; карантин сохранён." });
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            return StatusCode(503, new { error = "settings_unavailable", message = "Не удалось снять карантин; новые попытки запрещены." });
        }
    }
}

/// <summary>
/// Unknown JSON properties make deserialization fail, and the ApiController binding then answers
/// 400 before the action runs.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed class HostMetricsScopesRequest { public HostMetricsScope[]? Hosts { get; set; } }
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed class HostMetricsResetRequest { public bool? ConfirmStopped { get; set; } }
