using Gizmo.DAL.Contexts;
using Gizmo.DAL.Entities;
using Gizmo.Server.Services.Repositories;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace GizmoV3.Plugin.FenmeNo.Services;

public sealed partial class HostMetricsCollector
{
    /// <summary>
    /// At most four hosts are sampled at once.
    /// </summary>
    private const int Parallelism = 4;

    /// <summary>
    /// Samples every selected host that is due and has a branch. A success schedules the host for
    /// the next 30-second cycle; a failure is settled in the safety state and backs the host off,
    /// doubling from 60 seconds up to 30 minutes.
    /// </summary>
    private async Task CollectEnabledCycleAsync(CancellationToken token)
    {
        await using (var probe = _scopeFactory.CreateAsyncScope())
        {
            if (!_reader.Supported(probe.ServiceProvider.GetRequiredService<IHostComputerService>()))
            {
                if (!_unsupportedLogged) _logger.LogWarning("FenmeNo: the host computer channel cannot run the hardware sampler");
                _unsupportedLogged = true;
                return;
            }
        }
        var now = DateTimeOffset.UtcNow;
        var selected = _safety.State.Hosts.Where(h => h.Profile is not null && _safety.IsSelected(h.HostId)).Select(h => h.HostId).ToHashSet();
        int[] due;
        lock (_schedule)
        {
            foreach (var hostId in _schedule.Keys.Where(id => !selected.Contains(id)).ToArray()) _schedule.Remove(hostId);
            due = selected.Where(id => !_schedule.TryGetValue(id, out var entry) || IsDue(entry.Next, now)).ToArray();
        }
        if (due.Length == 0) return;
        Dictionary<int, int> branches;
        await using (var scope = _scopeFactory.CreateAsyncScope())
        {
            using var db = scope.ServiceProvider.GetRequiredService<IGizmoDbContextProviderConcrete>().GetDbNonProxyContext();
            // The store refuses branch ids below 1, so such hosts are not sampled.
            branches = (await db.Set<HostComputer>().AsNoTracking()
                    .Where(h => due.Contains(h.Id) && !h.IsDeleted && h.HostGroupId != null && h.HostGroup!.BranchId > 0)
                    .Select(h => new { h.Id, BranchId = h.HostGroup!.BranchId!.Value })
                    .ToListAsync(token))
                .ToDictionary(h => h.Id, h => h.BranchId);
        }
        await Parallel.ForEachAsync(due.Where(branches.ContainsKey), new ParallelOptions
        {
            MaxDegreeOfParallelism = Parallelism, CancellationToken = token
        }, async (hostId, _) => await SampleAsync(hostId, branches[hostId], now, token));
    }

    private async Task SampleAsync(int hostId, int branchId, DateTimeOffset now, CancellationToken token)
    {
        HostMetricsSafetyState.Attempt? attempt = null;
        try
        {
            attempt = await _safety.BeginAsync(hostId, token);
            if (attempt is null) return;
            using var sampling = CancellationTokenSource.CreateLinkedTokenSource(token, attempt.Token);
            // Each host gets its own scope: the scoped host computer service is not shared across
            // parallel calls.
            await using var scope = _scopeFactory.CreateAsyncScope();
            var sample = await _reader.ReadAsync(scope.ServiceProvider.GetRequiredService<IHostComputerService>(),
                hostId, attempt, sampling.Token);
            await _store.AppendAsync(branchId, hostId, sample, sampling.Token);
            // Completion needs the attempt still active, so it comes before the attempt is disposed.
            await _safety.CompleteAsync(attempt, CancellationToken.None);
            lock (_schedule) _schedule[hostId] = (now.AddSeconds(30), 0);
        }
        catch (Exception ex) when (attempt is null)
        {
            if (!token.IsCancellationRequested)
                _logger.LogWarning("FenmeNo: hardware sample for host {HostId} could not start ({Type})", hostId, ex.GetType().Name);
        }
        catch (Exception ex)
        {
            var reason = token.IsCancellationRequested || attempt!.Token.IsCancellationRequested ? "interrupted"
                : ex is OperationCanceledException ? "timeout" : "sample_failed";
            try { await _safety.SettleFailedAsync(attempt!, reason, CancellationToken.None); }
            catch (Exception settle) { _logger.LogWarning("FenmeNo: hardware sample for host {HostId} could not be settled ({Type})", hostId, settle.GetType().Name); }
            lock (_schedule)
            {
                var failures = _schedule.GetValueOrDefault(hostId).Failures + 1;
                _schedule[hostId] = (now.AddSeconds(Math.Min(30 * Math.Pow(2, failures), 1800)), failures);
            }
            _logger.LogWarning("FenmeNo: hardware sample for host {HostId} failed ({Type})", hostId, ex.GetType().Name);
        }
        finally { attempt?.Dispose(); }
    }
}
