/*
 * Runs a hosted background loop that pulls game progress batches from connected hosts and imports
 * them into a store, and also allows cycles on demand. ExecuteAsync waits up to 20 seconds or for
 * a wake signal, then calls CollectOnceAsync repeatedly, pausing for the poll interval or until
 * RequestCollection wakes it. Each cycle takes a control lease, lists connected scopes, expands
 * them into host/file work items and reads them round-robin from a saved cursor. An 8-second limit
 * covers the whole cycle and a 5-second limit covers each read. The outcome is published as the
 * last cycle result, and errors are logged at most once per host every five minutes.
 */
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace GizmoV3.Plugin.FenmeNo.Services.GameProgressLab;

public sealed class GameProgressCollector(
    GameProgressLabOptions options,
    IGameProgressLabHostAccess hosts,
    GameProgressStore store,
    ILogger<GameProgressCollector> logger,
    GameProgressCollectionControl control) : BackgroundService
{
    /// <summary>
    /// Lets only one cycle run at a time; an overlapping caller gets "busy" instead of waiting.
    /// </summary>
    private readonly SemaphoreSlim _cycle = new(1, 1);
    /// <summary>
    /// Max count 1 collapses repeated requests into one pending wake, which is why
    /// RequestCollection ignores SemaphoreFullException.
    /// </summary>
    private readonly SemaphoreSlim _wake = new(0, 1);
    /// <summary>
    /// Start index for the next cycle, so a cycle cut short resumes at the next item instead of
    /// retrying the first ones.
    /// </summary>
    private int _cursor;
    /// <summary>
    /// Per host id, the earliest time another debug log may be written; host id 0 stands for
    /// cycle-level failures.
    /// </summary>
    private readonly Dictionary<int, DateTimeOffset> _nextLog = [];
    private readonly object _logGate = new();
    private GameProgressCycleResult _last = new("not_started", 0, 0, 0, null);

    public GameProgressCycleResult LastCycle => Volatile.Read(ref _last);

    public void RequestCollection()
    {
        try { _wake.Release(); }
        catch (SemaphoreFullException) { }
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        if (!options.Enabled) return;
        try
        {
            await _wake.WaitAsync(TimeSpan.FromSeconds(20), stoppingToken);
            while (!stoppingToken.IsCancellationRequested)
            {
                try { await CollectOnceAsync(stoppingToken); }
                catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested) { return; }
                catch (Exception ex) { LogUnavailable(0, ex); }
                // A timeout returns false rather than throwing, so the loop runs again either way.
                await _wake.WaitAsync(TimeSpan.FromSeconds(GameProgressLabOptions.PollSeconds), stoppingToken);
            }
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested) { }
    }
    public async Task<GameProgressCycleResult> CollectOnceAsync(CancellationToken token = default)
    {
        if (!options.Enabled)
            return new GameProgressCycleResult("disabled", 0, 0, 0, null);
        if (!await _cycle.WaitAsync(0, token))
            return new GameProgressCycleResult("busy", 0, 0, 0, null);
        var attempted = 0;
        var accepted = 0;
        var failed = 0;
        try
        {
            using var lease = control.TryBegin();
            if (lease is null) return SetLast(new GameProgressCycleResult("disabled", 0, 0, 0, DateTimeOffset.UtcNow));
            // Caller cancellation, loss of the lease or the 8-second limit each end the cycle.
            using var cycle = CancellationTokenSource.CreateLinkedTokenSource(token, lease.Token);
            cycle.CancelAfter(TimeSpan.FromSeconds(8));
            var connected = await hosts.ConnectedSelectedAsync(cycle.Token);
            // Keeps scopes with a positive branch and a configured host, removes duplicate
            // records, sorts by host id, takes at most 8 scopes, then makes one item per
            // configured file.
            var work = connected
                .Where(s => s.BranchId > 0 && options.FindHost(s.HostId) is not null)
                .Distinct()
                .OrderBy(s => s.HostId)
                .Take(8)
                .SelectMany(s => options.FindHost(s.HostId)!.Files.Select(file => (Scope: s, File: file)))
                .ToArray();
            if (work.Length == 0)
                return SetLast(new GameProgressCycleResult("no_connected_hosts", 0, 0, 0, DateTimeOffset.UtcNow));
            // Example: cursor 5 with 3 items gives start 2, visiting items 2, 0, 1 and leaving the
            // cursor at 2 after a full pass.
            var start = _cursor % work.Length;
            for (var index = 0; index < work.Length && !cycle.IsCancellationRequested; index++)
            {
                var item = work[(start + index) % work.Length];
                _cursor = ((start + index) + 1) % work.Length;
                attempted++;
                using var read = CancellationTokenSource.CreateLinkedTokenSource(cycle.Token);
                read.CancelAfter(TimeSpan.FromSeconds(5));
                try
                {
                    // The outer WaitAsync stops waiting at the deadline even if ReadAsync ignores
                    // the token.
                    var batch = await hosts.ReadAsync(item.Scope, item.File, read.Token).WaitAsync(read.Token);
                    if (!string.Equals(batch.Game, item.File.Game, StringComparison.Ordinal))
                        throw new FormatException("game_progress_profile");
                    // Permission is checked here and again through the callback during the import.
                    if (!lease.IsCurrent || !hosts.CanImport(item.Scope, batch)) { failed++; continue; }
                    var result = await store.ImportAsync(
                        item.Scope,
                        batch,
                        DateTimeOffset.UtcNow,
                        () => lease.IsCurrent && hosts.CanImport(item.Scope, batch),
                        cycle.Token);
                    if (result.Accepted) accepted++; else failed++;
                }
                catch (OperationCanceledException) when (cycle.IsCancellationRequested)
                {
                    // Only cycle-wide cancellation leaves the loop; a lone 5-second read timeout
                    // falls to the next catch and counts as one failure.
                    throw;
                }
                catch (Exception ex)
                {
                    failed++;
                    LogUnavailable(item.Scope.HostId, ex);
                }
            }
            return SetLast(new GameProgressCycleResult(
                control.State.Enabled ? failed == 0 ? "completed" : "partial" : "disabled",
                attempted,
                accepted,
                failed,
                DateTimeOffset.UtcNow));
        }
        catch (OperationCanceledException) when (!token.IsCancellationRequested)
        {
            // Reached when the 8-second limit or the lease ended the cycle, not the caller; the
            // interrupted item counts as one more failure.
            return SetLast(new GameProgressCycleResult(
                control.State.Enabled ? "timeout" : "disabled",
                attempted,
                accepted,
                failed + 1,
                DateTimeOffset.UtcNow));
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Covers errors outside the per-item handling, such as listing connected hosts.
            LogUnavailable(0, ex);
            return SetLast(new GameProgressCycleResult(
                "inventory_unavailable",
                attempted,
                accepted,
                failed + 1,
                DateTimeOffset.UtcNow));
        }
        finally { _cycle.Release(); }
    }

    private GameProgressCycleResult SetLast(GameProgressCycleResult result)
    {
        Volatile.Write(ref _last, result);
        return result;
    }

    private void LogUnavailable(int hostId, Exception error)
    {
        var now = DateTimeOffset.UtcNow;
        lock (_logGate)
        {
            if (_nextLog.TryGetValue(hostId, out var next) && now < next) return;
            _nextLog[hostId] = now.AddMinutes(5);
        }
        logger.LogDebug(
            "FenmeNo game progress lab unavailable for host {HostId} ({Type})",
            hostId,
            error.GetType().Name);
    }
}
