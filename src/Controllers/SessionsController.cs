/*
 * Returns, for every session of one branch that has not ended, the remaining usage time worked out
 * from the user's time levels in the session's host group. Sessions are read in one query joined
 * with hosts, using a non-tracking context that is disposed before any per-session work starts.
 * Each row is then measured concurrently behind a semaphore, and each result is stored at its
 * row's index, so the response keeps the query order. MeasureAsync fetches the levels, Reduce
 * folds them into unlimited, atLeast or value, and Describe shapes every entry, with failures
 * reported as unknown.
 */
using System.Diagnostics;
using Gizmo;
using Gizmo.DAL.Contexts;
using Gizmo.DAL.Entities;
using Gizmo.Extensibility.Abstractions;
using Gizmo.Server.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace GizmoV3.Plugin.FenmeNo.Controllers;

/// <summary>
/// Остаток по сессиям филиала одним запросом — для страницы админки FenmeNo.
///
/// БД читается через <see cref="IGizmoDbContextProviderConcrete"/> без
/// отслеживания сущностей; контекст закрывается сразу после выборки сессий.
/// Остаток каждой сессии считается параллельно, не более заданного числа
/// одновременно.
/// </summary>
[ModuleController]
[ApiController]
[Route("/api/fenmeno/sessions")]
public class SessionsController : ControllerBase
{
    /// <summary>
    /// Reduce reports "atLeast" instead of "value" once the highest activation order it has seen
    /// reaches this number.
    /// </summary>
    const int MaxCycles = 300;

    /// <summary>
    /// Used when the query gives no concurrency; any value is clamped, so 0 gives 1 and 100 gives
    /// 32.
    /// </summary>
    const int Concurrency = 8;

    [HttpGet("remaining")]
    [Authorize(AuthenticationSchemes = "Basic", Policy = "access-web-api")]
    public async Task<IActionResult> Remaining(
        [FromServices] IGizmoDbContextProviderConcrete provider,
        [FromServices] UserUsageTimeLevelService usageTime,
        [FromServices] ILogger<SessionsController> logger,
        [FromQuery] int? branchId,
        [FromQuery] int? concurrency,
        CancellationToken cancellationToken)
    {
        if (branchId is null)
            return BadRequest(new { error = "Требуется branchId." });

        // Taken before the database query, so totalElapsedMs covers the query and every
        // measurement.
        var total = Stopwatch.GetTimestamp();

        List<SessionRow> rows;

        // The context is disposed at the end of this block, before the parallel phase, which only
        // uses the copied rows and the service.
        using (var db = provider.GetDbNonProxyContext())
        {
            db.ChangeTracker.QueryTrackingBehavior = QueryTrackingBehavior.NoTracking;

            // The inner join drops sessions with no matching host row; a host with a null
            // HostGroupId still yields a row, later reported as unknown.
            rows = await (
                    from session in db.Sessions
                    join host in db.Hosts on session.HostId equals host.Id
                    where session.BranchId == branchId.Value
                    where session.State != GizmoDALModelTypes.SessionTypes.UserSessionState.Ended
                    select new SessionRow
                    {
                        UserId = session.UserId,
                        HostId = session.HostId,
                        Slot = session.Slot,
                        HostGroupId = host.HostGroupId,
                    })
                .ToListAsync(cancellationToken);
        }

        // Each task writes only its own index, so the array needs no lock.
        var results = new object[rows.Count];

        var width = Math.Clamp(concurrency ?? Concurrency, 1, 32);

        using var slots = new SemaphoreSlim(width);

        var work = rows.Select(async (row, index) =>
        {
            // If cancellation happens while waiting, the exception is thrown before the try, so
            // Release is not called for a slot that was never taken.
            await slots.WaitAsync(cancellationToken);

            try
            {
                var at = Stopwatch.GetTimestamp();

                results[index] = await MeasureAsync(usageTime, logger, row, cancellationToken);

                // The per-player time excludes the semaphore wait and counts only the measurement.
                row.ElapsedMs = (int)Stopwatch.GetElapsedTime(at).TotalMilliseconds;
            }
            finally
            {
                slots.Release();
            }
        });

        // A cancellation in any task makes this await throw, so no partial response is returned.
        await Task.WhenAll(work);

        return Ok(new
        {
            branchId = branchId.Value,
            at = DateTime.UtcNow,

            totalElapsedMs = (int)Stopwatch.GetElapsedTime(total).TotalMilliseconds,

            count = results.Length,
            concurrency = width,

            maxPlayerElapsedMs = rows.Count == 0 ? 0 : rows.Max(row => row.ElapsedMs),
            sumPlayerElapsedMs = rows.Sum(row => row.ElapsedMs),

            sessions = results,
        });
    }

    private static async Task<object> MeasureAsync(
        UserUsageTimeLevelService usageTime,
        ILogger logger,
        SessionRow row,
        CancellationToken cancellationToken)
    {
        // Without a host group there is nothing to query, so the service is not called.
        if (row.HostGroupId is null)
            return Describe(row, "unknown");

        IEnumerable<Gizmo.Web.Api.Models.UserUsageTimeLevelModel> levels;

        try
        {
            levels = await usageTime.GetAsync(row.UserId, row.HostGroupId.Value, cancellationToken: cancellationToken);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            // Не роняем весь ответ — у остальных сессий результат уже есть.
            logger.LogWarning(exception, "FenmeNo: не удалось посчитать остаток игрока {UserId}", row.UserId);

            return Describe(row, "unknown");
        }

        return Reduce(row, levels);
    }

    /// <summary>
    /// Сворачивание цепочки уровней в три вида ответа: без лимита,
    /// не меньше посчитанного и точное значение.
    /// </summary>
    private static object Reduce(SessionRow row, IEnumerable<Gizmo.Web.Api.Models.UserUsageTimeLevelModel> levels)
    {
        var totalMinutes = 0;
        var unlimited = false;
        var cycles = 0;
        // Counts only levels that have an activation order; levels without one are skipped and do
        // not add to steps.
        var walked = 0;

        foreach (var level in levels)
        {
            if (level.ActivationOrder is not { } order)
                continue;

            walked++;

            // Keeps the highest order rather than a count, so orders 1, 2 and 5 give 5.
            if (order > cycles)
                cycles = order;

            // Уровень без лимита минут — остаток числом не выражается.
            if (level.UsableMinutes is not { } minutes)
            {
                unlimited = true;
                continue;
            }

            // Zero or negative minutes add nothing; levels with 60, 0 and 45 minutes give 105
            // minutes and 3 steps.
            if (minutes > 0)
                totalMinutes += minutes;
        }

        // One level without a minute limit overrides any sum; minutes stay null, so seconds is
        // null too.
        if (unlimited)
            return Describe(row, "unlimited", steps: walked);

        // Дошли до потолка циклов — остаток не меньше посчитанного.
        return Describe(row, cycles >= MaxCycles ? "atLeast" : "value", totalMinutes, walked);
    }

    /// <summary>
    /// Seconds are derived from minutes, so 105 minutes become 6300 seconds; both are null for the
    /// unknown and unlimited states.
    /// </summary>
    private static object Describe(SessionRow row, string state, int? minutes = null, int steps = 0)
        => new
        {
            userId = row.UserId,
            hostId = row.HostId,
            hostGroupId = row.HostGroupId,
            slot = row.Slot,

            state,

            minutes,

            seconds = minutes is null ? (int?)null : minutes.Value * 60,

            steps,
        };

    /// <summary>
    /// Only ElapsedMs is mutable; it is written by the task that measured this row.
    /// </summary>
    private sealed class SessionRow
    {
        public int UserId { get; init; }

        public int HostId { get; init; }

        public int Slot { get; init; }

        public int? HostGroupId { get; init; }

        public int ElapsedMs { get; set; }
    }
}
