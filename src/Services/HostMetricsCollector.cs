/*
 * Runs a background loop that waits 20 seconds after start, runs a metrics cycle at once, then
 * runs one on each 30-second timer tick, with every cycle gated by HostMetricsCollectionControl. A
 * failed cycle is logged by exception type only and the loop goes on, while host shutdown ends it
 * quietly. On stop, the caches the native reader owns are removed two at a time, each in its own
 * async service scope, within five seconds.
 */
using Gizmo.Server.Services.Repositories;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace GizmoV3.Plugin.FenmeNo.Services;

public sealed partial class HostMetricsCollector : BackgroundService
{
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly NativeHostMetricsReader _reader;
    private readonly HostMetricsStore _store;
    private readonly HostMetricsCollectionControl _collection;
    private readonly HostMetricsSafetyState _safety;
    private readonly ILogger<HostMetricsCollector> _logger;
    /// <summary>
    /// Holds, per int key, a next due time and a failure count as a value tuple.
    /// </summary>
    private readonly Dictionary<int, (DateTimeOffset Next, int Failures)> _schedule;
    private bool _unsupportedLogged;

    public HostMetricsCollector(IServiceScopeFactory scopes,
        NativeHostMetricsReader reader,
        HostMetricsStore store, HostMetricsCollectionControl collection,
        HostMetricsSafetyState safety,
        ILogger<HostMetricsCollector> logger)
    {
        _scopeFactory = scopes; _reader = reader; _store = store; _collection = collection; _safety = safety; _logger = logger;
        _schedule = [];
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        try
        {
            await Task.Delay(TimeSpan.FromSeconds(20), stoppingToken);
            using var timer = new PeriodicTimer(TimeSpan.FromSeconds(30));
            do
            {
                // Catching inside the loop keeps one failed cycle from ending collection. Only a
                // cancellation caused by the stopping token makes the loop exit.
                try { await CollectCycleAsync(stoppingToken); }
                catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested) { return; }
                catch (Exception ex) { _logger.LogWarning("FenmeNo: hardware metrics cycle unavailable ({Type})", ex.GetType().Name); }
            }
            while (await timer.WaitForNextTickAsync(stoppingToken));
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
        {
        }
    }

    private Task CollectCycleAsync(CancellationToken stoppingToken) =>
        _collection.RunCycleIfEnabledAsync(CollectEnabledCycleAsync, stoppingToken);

    /// <summary>
    /// The one-second tolerance counts a slot as due when it is at most a second ahead. With next
    /// at 10:00:00.8 and now at 10:00:00, now plus one second is 10:00:01, so the slot is due and
    /// does not wait a whole 30-second tick.
    /// </summary>
    public static bool IsDue(DateTimeOffset next, DateTimeOffset now) => next <= now.AddSeconds(1);

    public override async Task StopAsync(CancellationToken cancellationToken)
    {
        // Stopping the base service first ends the collection loop, so no cycle is still running
        // while caches are removed.
        await base.StopAsync(cancellationToken);
        using var cleanup = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // Cleanup ends after five seconds or when the host's own token cancels, whichever comes
        // first. Running out of time is swallowed, and other errors are logged only at debug
        // level.
        cleanup.CancelAfter(TimeSpan.FromSeconds(5));
        try
        {
            await Parallel.ForEachAsync(_reader.OwnedCaches(), new ParallelOptions
            {
                MaxDegreeOfParallelism = 2, CancellationToken = cleanup.Token
            }, async (cache, token) =>
            {
                // Each removal resolves IHostComputerService from its own scope, so parallel
                // removals share no scoped service instance.
                await using var scope = _scopeFactory.CreateAsyncScope();
                await _reader.RemoveCacheAsync(scope.ServiceProvider.GetRequiredService<IHostComputerService>(),
                    cache.HostId, cache.Directory, cache.Executable, token);
            });
        }
        catch (OperationCanceledException) when (cleanup.IsCancellationRequested) { }
        catch (Exception ex) { _logger.LogDebug("FenmeNo: hardware cache cleanup ended ({Type})", ex.GetType().Name); }
    }
}
