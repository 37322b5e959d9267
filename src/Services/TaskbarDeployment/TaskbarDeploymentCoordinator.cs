/*
 * Runs a hosted background worker that repeatedly reconciles taskbar deployments for every branch
 * whose policy is enabled and scoped, and answers per-branch host status queries. HostsAsync
 * combines the database host inventory, the stored branch policy and pending attempts with
 * in-memory per-host results. ExecuteAsync loops over ReconcileAsync, waiting up to 60 seconds on
 * a wake signal between passes and keeping pass starts at least 5 seconds apart. Each pass first
 * recovers pending attempts on connected hosts, then deploys to due hosts and records each outcome
 * with a next-attempt time.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Threading.Channels;
using Gizmo.DAL.Contexts;
using Gizmo.DAL.Entities;
using Gizmo.Server.Services;
using Gizmo.Server.Services.Repositories;
using Gizmo.Web.Api.Messaging;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace GizmoV3.Plugin.FenmeNo.Services.TaskbarDeployment;

/// <summary>Own-branch reads plus the process-wide singleton deployment worker.</summary>
public sealed class TaskbarDeploymentCoordinator : BackgroundService
{
    /// <summary>
    /// Only these statuses are exposed to callers; any other status from a result is reported as
    /// "pending".
    /// </summary>
    private static readonly HashSet<string> PublicStatuses = new(StringComparer.Ordinal)
    {
        "inactive", "pending", "current", "deferred_busy",
        "installed", "updated", "unsupported_context", "failed"
    };
    private readonly IServiceScopeFactory scopes;
    private readonly TaskbarDeploymentStore store;
    private readonly TaskbarSettingsStore settings;
    private readonly TaskbarReleaseCache releases;
    private readonly NativeTaskbarDeployer deployer;
    private readonly ILogger<TaskbarDeploymentCoordinator> logger;
    /// <summary>
    /// Shared by the worker loop, RequestReconcile and the connection observer; disposed when
    /// ExecuteAsync ends.
    /// </summary>
    private readonly TaskbarDeploymentWake wake = new();
    private readonly object gate = new();
    /// <summary>
    /// Per host: last result, when it was recorded, and the earliest time the next deployment may
    /// run. Always read and written under gate.
    /// </summary>
    private readonly Dictionary<int, (TaskbarDeploymentResult? Result, DateTimeOffset At, DateTimeOffset NextAttempt)> state = new();

    public TaskbarDeploymentCoordinator(
        IServiceScopeFactory scopes, TaskbarDeploymentStore store, TaskbarSettingsStore settings,
        TaskbarReleaseCache releases, NativeTaskbarDeployer deployer,
        ILogger<TaskbarDeploymentCoordinator> logger)
    {
        this.scopes = scopes;
        this.store = store;
        this.settings = settings;
        this.releases = releases;
        this.deployer = deployer;
        this.logger = logger;
    }

    /// <summary>
    /// Example: an included host with a pending attempt shows "pending" with "pending_outcome". An
    /// included host with no record shows "pending" with no error. A host outside the policy shows
    /// "inactive" whatever result is stored.
    /// </summary>
    public async Task<TaskbarManagedHost[]> HostsAsync(int branchId, CancellationToken token)
    {
        if (branchId <= 0) throw new ArgumentOutOfRangeException(nameof(branchId));
        var hosts = await InventoryAsync([branchId], token);
        var policy = store.Read(branchId).Config;
        var pending = store.Pending().Select(value => value.HostId).ToHashSet();
        return hosts.Select(host =>
        {
            (TaskbarDeploymentResult? result, DateTimeOffset at, DateTimeOffset nextAttempt) value;
            // A missing entry yields the default tuple: a null result and a default time.
            lock (gate) value = state.GetValueOrDefault(host.HostId);
            var included = policy.Enabled && policy.Includes(host.HostId);
            var status = included
                ? pending.Contains(host.HostId) ? "pending" : value.result?.Status ?? "pending"
                : "inactive";
            return host with
            {
                Status = PublicStatuses.Contains(status) ? status : "pending",
                InstalledVersion = value.result?.InstalledVersion,
                DesiredVersion = releases.DesiredVersion,
                LastCheckedUtc = value.at == default ? null : value.at,
                ErrorCode = included
                    ? pending.Contains(host.HostId) ? "pending_outcome" : value.result?.ErrorCode
                    : null
            };
        }).ToArray();
    }

    /// <summary>
    /// Reads non-deleted hosts in the given branches with an 8-second timeout linked to the
    /// caller's token. Rows are ordered by branch, then by number with 0 sorted last, then by id.
    /// </summary>
    private async Task<TaskbarManagedHost[]> InventoryAsync(int[] branchIds, CancellationToken token)
    {
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
        timeout.CancelAfter(TimeSpan.FromSeconds(8));
        await using var scope = scopes.CreateAsyncScope();
        await using var db = scope.ServiceProvider.GetRequiredService<IGizmoDbContextProviderConcrete>().GetDbNonProxyContext();
        var rows = await db.Set<HostComputer>().AsNoTracking()
            .Where(row => !row.IsDeleted && row.HostGroupId != null && row.HostGroup.BranchId != null && branchIds.Contains(row.HostGroup.BranchId!.Value))
            .OrderBy(row => row.HostGroup.BranchId)
            .ThenBy(row => row.Number == 0 ? int.MaxValue : row.Number)
            .ThenBy(row => row.Id)
            .Select(row => new { row.Id, BranchId = row.HostGroup!.BranchId!.Value, row.Number, row.Name })
            .ToListAsync(timeout.Token);
        // If the real-time events service is not registered, the set is empty and every host is
        // reported as disconnected.
        var connected = scope.ServiceProvider.GetService<IRealTimeEventsService>()
            ?.Clients<HostComputersHub>()
            .Where(host => host.IsConnected)
            .Select(host => host.HostId)
            .Distinct()
            .ToHashSet() ?? [];
        // Negative numbers are clamped to 0. Control characters are stripped from names, which are
        // then cut to 256 characters.
        return rows.Select(host => new TaskbarManagedHost(
            host.Id, host.BranchId, Math.Max(0, host.Number),
            new string((host.Name ?? "").Where(c => !char.IsControl(c)).Take(256).ToArray()),
            connected.Contains(host.Id), "inactive", null, null, null, null)).ToArray();
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // The reader id is unique per run, so removing it in the finally block detaches only this
        // worker's reader.
        var readerId = "fenmeno-taskbar-deployment-" + Guid.NewGuid().ToString("N");
        using var observe = CancellationTokenSource.CreateLinkedTokenSource(stoppingToken);
        var eventPump = Task.CompletedTask;
        IServiceScope? eventScope = null;
        IRealTimeEventsService? events = null;
        try
        {
            // If event observation cannot be set up, the failure is only logged and the loop
            // relies on timed waits alone.
            try
            {
                eventScope = scopes.CreateScope();
                events = eventScope.ServiceProvider.GetService<IRealTimeEventsService>();
                if (events is not null)
                    eventPump = ObserveConnectionsAsync(events.GetOrCreateReader(readerId, BoundedChannelFullMode.DropOldest), observe.Token);
            }
            catch (Exception exception) { logger.LogDebug("FenmeNo: taskbar connection wake unavailable ({Type})", exception.GetType().Name); }
            // The first pass waits up to 5 seconds, or less if a wake request arrives sooner.
            await wake.WaitAsync(TimeSpan.FromSeconds(5), stoppingToken);
            while (!stoppingToken.IsCancellationRequested)
            {
                var started = Stopwatch.GetTimestamp();
                // Errors other than shutdown are logged, and the loop goes on to the next pass.
                try { await ReconcileAsync(stoppingToken); }
                catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested) { return; }
                catch (Exception exception) { logger.LogDebug("FenmeNo: taskbar reconciliation unavailable ({Type})", exception.GetType().Name); }
                await wake.WaitAsync(TimeSpan.FromSeconds(60), stoppingToken);
                // Example: if a pass and its wake wait took 2 seconds together, the loop delays 3
                // more, so passes start at least 5 seconds apart.
                var cadenceRemaining = TimeSpan.FromSeconds(5) - Stopwatch.GetElapsedTime(started);
                if (cadenceRemaining > TimeSpan.Zero)
                    await Task.Delay(cadenceRemaining, stoppingToken);
            }
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
        {
        }
        finally
        {
            // The observer is cancelled and awaited before wake is disposed, because until then it
            // can still call RequestReconcile.
            observe.Cancel();
            try { events?.TryRemoveReader(readerId); } catch { }
            try { await eventPump; } catch (OperationCanceledException) when (observe.IsCancellationRequested) { }
            eventScope?.Dispose();
            wake.Dispose();
        }
    }

    /// <summary>
    /// Sets NextAttempt to the minimum for the given host, or for all known hosts, so they are due
    /// on the next pass. Hosts with no state are due anyway.
    /// </summary>
    public void RequestReconcile(int? hostId = null)
    {
        lock (gate) foreach (var id in state.Keys.Where(id => !hostId.HasValue || id == hostId.Value).ToArray())
            state[id] = (state[id].Result, state[id].At, DateTimeOffset.MinValue);
        wake.Request();
    }

    /// <summary>
    /// Each connection event calls RequestReconcile with the host id. Non-cancellation errors are
    /// logged so that the await in ExecuteAsync's finally block does not throw.
    /// </summary>
    private async Task ObserveConnectionsAsync(ChannelReader<IAPIEventMessage> reader, CancellationToken token)
    {
        try { await TaskbarDeploymentWake.ObserveConnectionsAsync(reader, id => RequestReconcile(id), token); }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { }
        catch (Exception exception) { logger.LogDebug("FenmeNo: taskbar connection observer unavailable ({Type})", exception.GetType().Name); }
    }

    private async Task ReconcileAsync(CancellationToken stoppingToken)
    {
        var policies = store.ReadAll();
        var pending = store.Pending();
        // Returns early when no branch has an enabled, scoped policy and there are no pending
        // attempts.
        if (!policies.Values.Any(value => value.Enabled && value.HasScope) && pending.Length == 0) return;
        // No work starts while the deployer reports an unresolved native operation.
        if (deployer.HasUnresolvedNativeOperation) return;
        // Branches to inventory: enabled, scoped policies plus branches of pending attempts.
        var ids = policies
            .Where(pair => pair.Value.Enabled && pair.Value.HasScope)
            .Select(pair => pair.Key)
            .Concat(pending.Select(value => value.BranchId))
            .Distinct().ToArray();
        var inventory = await InventoryAsync(ids, stoppingToken);
        foreach (var attempt in pending)
        {
            // A pending attempt is recovered only while its host is still in the same branch and
            // connected.
            if (!inventory.Any(host => host.HostId == attempt.HostId && host.BranchId == attempt.BranchId && host.Connected))
                continue;
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(stoppingToken);
            timeout.CancelAfter(TimeSpan.FromSeconds(8));
            try
            {
                await using var scope = scopes.CreateAsyncScope();
                {
                    var recovered = await deployer.RecoverAsync(
                        scope.ServiceProvider.GetRequiredService<IHostComputerService>(),
                        attempt, timeout.Token);
                    // A null recovery result leaves the host's state unchanged.
                    if (recovered is not null) Record(attempt.HostId, recovered);
                }
            }
            catch
            {
                // A failed or timed-out recovery is recorded as still pending, so the host is
                // retried after 60 seconds.
                Record(attempt.HostId, new("pending", null, "pending_outcome"));
            }
            // The pass stops if recovery left a native operation unresolved.
            if (deployer.HasUnresolvedNativeOperation) return;
        }
        var now = DateTimeOffset.UtcNow;
        TaskbarManagedHost[] due;
        // Due hosts are connected, included by their branch's enabled policy, and have no state or
        // a passed NextAttempt. Hosts without state sort first because their default time is the
        // minimum; ties sort by id.
        lock (gate) due = inventory
            .Where(host => host.Connected && policies.TryGetValue(host.BranchId, out var policy) &&
                policy.Enabled && policy.Includes(host.HostId) && (!state.TryGetValue(host.HostId, out var value) || value.NextAttempt <= now))
            .OrderBy(host => state.GetValueOrDefault(host.HostId).NextAttempt).ThenBy(host => host.HostId).ToArray();
        if (due.Length == 0) return;
        TaskbarRelease release;
        // If the release cannot be fetched, every due host is marked failed, which gives a
        // 300-second backoff.
        try { release = await releases.GetAsync(stoppingToken); }
        catch
        {
            foreach (var host in due) Record(host.HostId, new("failed", null, "release_unavailable"));
            return;
        }
        // New deployments start only within 30 seconds of here. A deployment already started may
        // still run until its own 210-second timeout.
        var dispatchUntil = DateTimeOffset.UtcNow.AddSeconds(30);
        foreach (var host in due)
        {
            if (DateTimeOffset.UtcNow > dispatchUntil || deployer.HasUnresolvedNativeOperation || stoppingToken.IsCancellationRequested)
                break;
            // The policy revision read here is the reference for every later scope check on this
            // host.
            var initial = store.Read(host.BranchId);
            if (!initial.Config.Enabled || !initial.Config.Includes(host.HostId)) continue;
            // Any revision change after the snapshot counts as out of scope, even if the host
            // would still be included.
            bool CurrentScope()
            {
                var current = store.Read(host.BranchId);
                return current.Revision == initial.Revision &&
                    current.Config.Enabled && current.Config.Includes(host.HostId);
            }
            // Given to the deployer as a callback. It checks the policy, then checks in the
            // database that the host still belongs to the branch with an 8-second timeout, then
            // checks the policy again.
            async Task<bool> CurrentScopeAsync(CancellationToken cancellation)
                => await AuthorizeCurrentScopeAsync(CurrentScope, async token =>
                {
                    using var lookupTimeout = CancellationTokenSource.CreateLinkedTokenSource(token);
                    lookupTimeout.CancelAfter(TimeSpan.FromSeconds(8));
                    await using var scope = scopes.CreateAsyncScope();
                    await using var db = scope.ServiceProvider.GetRequiredService<IGizmoDbContextProviderConcrete>().GetDbNonProxyContext();
                    return await db.Set<HostComputer>().AsNoTracking().AnyAsync(
                        row => row.Id == host.HostId && !row.IsDeleted &&
                            row.HostGroupId != null && row.HostGroup.BranchId == host.BranchId,
                        lookupTimeout.Token);
                }, cancellation);
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(stoppingToken);
            // Each deployment, including its scope checks, gets at most 210 seconds.
            timeout.CancelAfter(TimeSpan.FromSeconds(210));
            try
            {
                await using var scope = scopes.CreateAsyncScope();
                {
                    var result = await deployer.RunAsync(
                        scope.ServiceProvider.GetRequiredService<IHostComputerService>(),
                        host.HostId, host.BranchId, release,
                        settings.Read(), initial.Config.AutoUpdate, CurrentScopeAsync, timeout.Token);
                    Record(host.HostId, result);
                }
            }
            catch
            {
                // Any exception, including the timeout, is recorded as failed and retried after
                // 300 seconds.
                Record(host.HostId, new("failed", null, "deployment_failed"));
            }
        }
        // Drops state for hosts missing from this pass's inventory. The early returns above skip
        // this step.
        lock (gate) foreach (var id in state.Keys.Where(id => inventory.All(host => host.HostId != id)).ToArray()) state.Remove(id);
    }

    /// <summary>
    /// Example: a "failed" result recorded at 12:00:00 makes the host due again at 12:05:00; any
    /// other status makes it due at 12:01:00.
    /// </summary>
    private void Record(int hostId, TaskbarDeploymentResult result)
    {
        var now = DateTimeOffset.UtcNow;
        lock (gate) state[hostId] = (
            result,
            now,
            now.AddSeconds(result.Status == "failed" ? 300 : 60));
    }

    /// <summary>Independently prove scope before and after a server lookup.</summary>
    public static async Task<bool> AuthorizeCurrentScopeAsync(
        Func<bool> policyCurrent,
        Func<CancellationToken, Task<bool>> belongsToBranch,
        CancellationToken token)
    {
        // The policy is checked both before and after the lookup, because it can change while the
        // lookup is awaited. Cancellation throws rather than returning false.
        token.ThrowIfCancellationRequested();
        if (!policyCurrent()) return false;
        var belongs = await belongsToBranch(token);
        token.ThrowIfCancellationRequested();
        return belongs && policyCurrent();
    }
}
