using System.Text.Json;

namespace GizmoV3.Plugin.FenmeNo.Services;

/// <summary>
/// CancelRequested is true when collection is off while a cycle is still running. Disabling never
/// deletes history and takes effect without a restart.
/// </summary>
public sealed record HostMetricsCollectionState(
    bool Enabled,
    DateTimeOffset? UpdatedAt,
    int InFlight,
    bool CancelRequested,
    bool RequiresRestart = false,
    bool HistoryRetained = true);

/// <summary>
/// Error is the code returned to the operator, for example host_scope_required or
/// collection_not_paused.
/// </summary>
public sealed class HostMetricsControlConflictException(string error) : InvalidOperationException(error)
{
    public string Error { get; } = error;
}

/// <summary>
/// Durable on/off switch for hardware sampling. It starts off: sampling needs an explicit opt-in
/// saved in the collection file.
/// </summary>
public sealed class HostMetricsCollectionControl
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private readonly object _gate = new();
    /// <summary>
    /// Serialises switching and paused configuration across awaits, so enabling cannot interleave
    /// with a scope save.
    /// </summary>
    private readonly SemaphoreSlim _writes = new(1, 1);
    private readonly string _path;
    private bool _enabled;
    private DateTimeOffset? _updatedAt;
    private int _inFlight;
    private bool _configuring;
    private CancellationTokenSource _disable = new();

    public HostMetricsCollectionControl(HostMetricsStore store) : this(store.DatabasePath + ".collection.json") { }

    /// <summary>
    /// A missing, unreadable or unknown-version file, or one outside 2 to 4096 bytes, leaves
    /// collection off.
    /// </summary>
    public HostMetricsCollectionControl(string path)
    {
        _path = Path.GetFullPath(path);
        try
        {
            using var file = File.OpenRead(_path);
            if (file.Length is < 2 or > 4096) return;
            if (JsonSerializer.Deserialize<Settings>(file, Json) is { Version: 1 } settings)
                (_enabled, _updatedAt) = (settings.Enabled, settings.UpdatedAt);
        }
        catch { }
    }

    public HostMetricsCollectionState State
    {
        get { lock (_gate) return new(_enabled, _updatedAt, _inFlight, !_enabled && _inFlight > 0); }
    }

    /// <summary>
    /// Enabling is refused when canEnable returns false; disabling is always allowed and cancels
    /// the running cycle once the file is saved. Setting the current value writes nothing.
    /// </summary>
    public async Task<HostMetricsCollectionState> SetEnabledAsync(bool enabled, Func<bool> canEnable, CancellationToken token = default)
    {
        await _writes.WaitAsync(token);
        try
        {
            if (enabled && !canEnable()) throw new HostMetricsControlConflictException("host_scope_required");
            lock (_gate) if (_enabled == enabled) return State;
            var updatedAt = DateTimeOffset.UtcNow;
            var bytes = JsonSerializer.SerializeToUtf8Bytes(new Settings(1, enabled, updatedAt), Json);
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            var temporary = _path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                await using (var output = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough))
                {
                    await output.WriteAsync(bytes, token);
                    output.Flush(true);
                }
                // After the move the memory state must follow, so this is the last cancellation point.
                token.ThrowIfCancellationRequested();
                File.Move(temporary, _path, overwrite: true);
            }
            finally { try { File.Delete(temporary); } catch (IOException) { } }

            CancellationTokenSource? cancelled = null;
            lock (_gate)
            {
                _enabled = enabled;
                _updatedAt = updatedAt;
                if (!enabled) (cancelled, _disable) = (_disable, new());
            }
            // Cancelled outside _gate so token callbacks never run under the lock.
            try { cancelled?.Cancel(); }
            catch (AggregateException) { }
            return State;
        }
        finally { _writes.Release(); }
    }

    /// <summary>
    /// Runs configure only while collection is off and no cycle runs; no cycle starts until it
    /// ends. Its exceptions reach the caller.
    /// </summary>
    public async Task<T> ConfigureWhilePausedAsync<T>(Func<CancellationToken, Task<T>> configure, CancellationToken token = default)
    {
        await _writes.WaitAsync(token);
        try
        {
            lock (_gate)
            {
                if (_enabled) throw new HostMetricsControlConflictException("collection_not_paused");
                if (_inFlight > 0) throw new HostMetricsControlConflictException("collection_in_flight");
                _configuring = true;
            }
            try { return await configure(token); }
            finally { lock (_gate) _configuring = false; }
        }
        finally { _writes.Release(); }
    }

    /// <summary>
    /// Skips the cycle while collection is off or being configured. The cycle's token also
    /// cancels when collection is disabled; the write lock is not held, so disabling does not wait
    /// for the cycle.
    /// </summary>
    public async Task RunCycleIfEnabledAsync(Func<CancellationToken, Task> cycle, CancellationToken stoppingToken)
    {
        CancellationToken disabled;
        lock (_gate)
        {
            if (!_enabled || _configuring) return;
            _inFlight++;
            disabled = _disable.Token;
        }
        try
        {
            using var linked = CancellationTokenSource.CreateLinkedTokenSource(stoppingToken, disabled);
            await cycle(linked.Token);
        }
        finally { lock (_gate) _inFlight--; }
    }

    private sealed record Settings(int Version, bool Enabled, DateTimeOffset? UpdatedAt);
}
